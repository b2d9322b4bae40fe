/*
 * Posts a username and password as JSON to a login endpoint and turns the reply into a login
 * ticket. Status 401, status 429 and any other failure each raise their own error. The body is
 * capped at 4096 bytes before it is parsed. The reply is accepted only when its code is exactly
 * ok, its token is 64 lowercase hex characters and its lifetime is between 1 and 300 seconds.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ValroTor.Application;

namespace ValroTor.Infrastructure;

internal sealed class HttpsLauncherLoginClient : ILauncherLoginClient
{
    private const int TokenLength = 64;
    private const int MinimumExpiresInSeconds = 1;
    private const int MaximumExpiresInSeconds = 300;
    private const int MaximumResponseBytes = 4096;
    private readonly HttpClient _httpClient;
    private readonly Uri _loginUri;

    public HttpsLauncherLoginClient(HttpClient httpClient, Uri loginUri)
    {
        _httpClient = httpClient;
        _loginUri = loginUri;
    }

    public async Task<LauncherLoginTicket> AuthenticateAsync(
        LauncherLoginRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var message = new HttpRequestMessage(HttpMethod.Post, _loginUri)
        {
            Content = JsonContent.Create(
                new LauncherAuthenticationRequest(request.Username, request.Password),
                LauncherAuthenticationJsonContext.Default.LauncherAuthenticationRequest)
        };

        using HttpResponseMessage response = await _httpClient
            .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // This check and the 429 check come before the generic success test, so bad credentials
        // and rate limiting get their own messages instead of the unreachable-service one.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException("Kullanıcı adı veya şifre hatalı.");
        }

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new InvalidOperationException("Çok fazla giriş denemesi yapıldı. Birkaç dakika sonra tekrar dene.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Giriş servisine şu anda ulaşılamıyor.");
        }

        // This rejects early when the declared length is too large. If the header is absent, the
        // comparison with null is false and the buffered read below enforces the cap instead.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
        {
            throw new InvalidDataException("Giriş servisi izin verilen boyuttan büyük bir yanıt döndürdü.");
        }

        try
        {
            // The request used ResponseHeadersRead, so the body has not been downloaded yet. A
            // bounded buffer makes an oversized body fail with HttpRequestException, which is
            // rethrown as the same size error.
            await response.Content.LoadIntoBufferAsync(MaximumResponseBytes).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidDataException(
                "Giriş servisi izin verilen boyuttan büyük bir yanıt döndürdü.",
                exception);
        }

        await using Stream content = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        LauncherAuthenticationResponse? result = await JsonSerializer.DeserializeAsync(
                content,
                LauncherAuthenticationJsonContext.Default.LauncherAuthenticationResponse,
                cancellationToken)
            .ConfigureAwait(false);

        // The comparison is ordinal, so a code of OK or Ok is rejected.
        if (result is null || !string.Equals(result.Code, "ok", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Giriş servisi geçersiz bir yanıt döndürdü.");
        }

        if (!IsValidToken(result.Token))
        {
            throw new InvalidDataException("Giriş servisi geçersiz bir oturum anahtarı döndürdü.");
        }

        // For example, 300 passes, while 0 or 301 fails.
        if (result.ExpiresInSeconds is < MinimumExpiresInSeconds or > MaximumExpiresInSeconds)
        {
            throw new InvalidDataException("Giriş servisi geçersiz bir oturum süresi döndürdü.");
        }

        return new LauncherLoginTicket(result.Token, result.ExpiresInSeconds);
    }

    private static bool IsValidToken(string token) =>
        token is not null &&
        token.Length == TokenLength &&
        token.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

internal sealed record LauncherAuthenticationRequest(string Username, string Password);

internal sealed record LauncherAuthenticationResponse(string Code, string Token, int ExpiresInSeconds);
