/*
 * Downloads patch data over HTTP, either into memory or into a new file. Each URI must be
 * absolute, carry no user info or fragment, and match the configured origin's scheme, host and
 * port. Plain HTTP is accepted only when the test flag is set and every address the resolver
 * returns for the host is loopback. Each download validates the URI, sends a GET that returns once
 * headers arrive, and rejects redirects and failure statuses. It then checks the declared
 * Content-Length and streams the body through a bounded copy that throws as soon as the byte count
 * passes the limit. The resolver and message handler can be supplied through the second
 * constructor.
 */
using System.Net;
using System.Net.Http.Headers;

namespace LanvaRel.Patching;

/// <summary>
/// The transport calls this only for plain-HTTP URIs, to confirm that the host resolves to loopback
/// addresses.
/// </summary>
public interface IHostAddressResolver
{
    Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken);
}

public interface IPatchTransport : IDisposable
{
    Task<byte[]> DownloadAsync(Uri uri, long maximumBytes, CancellationToken cancellationToken);
    Task DownloadToFileAsync(Uri uri, string destinationPath, long expectedSize, CancellationToken cancellationToken);
    /// <summary>
    /// The default implementation discards the progress reporter, so an implementer that does not
    /// override it reports no progress.
    /// </summary>
    Task DownloadToFileAsync(Uri uri, string destinationPath, long expectedSize, IProgress<long>? progress, CancellationToken cancellationToken)
        => DownloadToFileAsync(uri, destinationPath, expectedSize, cancellationToken);
}

public sealed class HttpPatchTransport : IPatchTransport
{
    private readonly Uri _origin;
    /// <summary>
    /// When true, http URIs are accepted if every address their host resolves to is loopback; https
    /// URIs pass without this flag.
    /// </summary>
    private readonly bool _allowLoopbackHttpForTests;
    private readonly IHostAddressResolver _resolver;
    private readonly HttpClient _client;

    /// <summary>
    /// Uses system DNS and a handler with redirects, decompression and cookies turned off.
    /// </summary>
    public HttpPatchTransport(Uri origin, bool allowLoopbackHttpForTests = false)
        : this(origin, allowLoopbackHttpForTests, new DnsHostAddressResolver(), CreateHandler())
    {
    }

    public HttpPatchTransport(
        Uri origin,
        bool allowLoopbackHttpForTests,
        IHostAddressResolver resolver,
        HttpMessageHandler handler)
    {
        _origin = origin ?? throw new ArgumentNullException(nameof(origin));
        _allowLoopbackHttpForTests = allowLoopbackHttpForTests;
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        // disposeHandler: true means the transport takes ownership of the handler and disposes it
        // along with the client.
        _client = new HttpClient(handler ?? throw new ArgumentNullException(nameof(handler)), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
    }

    public async Task<byte[]> DownloadAsync(Uri uri, long maximumBytes, CancellationToken cancellationToken)
    {
        // The limit must fit in an int because the body is gathered in one MemoryStream and
        // returned as one array; for example, 0 or 3,000,000,000 throws.
        if (maximumBytes is < 1 or > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        await ValidateUriAsync(uri, cancellationToken).ConfigureAwait(false);
        using HttpResponseMessage response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        EnsureSuccessfulResponse(response);
        // A larger declared length fails before any body is read; with no header, the bounded copy
        // still caps the actual bytes.
        if (response.Content.Headers.ContentLength is { } length && length > maximumBytes)
            throw new PatchSecurityException("Sunucu yanıtı izin verilen boyutu aşıyor.");
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream destination = new();
        await CopyBoundedAsync(source, destination, maximumBytes, cancellationToken).ConfigureAwait(false);
        return destination.ToArray();
    }

    public async Task DownloadToFileAsync(Uri uri, string destinationPath, long expectedSize, CancellationToken cancellationToken)
        => await DownloadToFileAsync(uri, destinationPath, expectedSize, progress: null, cancellationToken).ConfigureAwait(false);

    public async Task DownloadToFileAsync(Uri uri, string destinationPath, long expectedSize, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        if (expectedSize < 0) throw new ArgumentOutOfRangeException(nameof(expectedSize));
        await ValidateUriAsync(uri, cancellationToken).ConfigureAwait(false);
        using HttpResponseMessage response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        EnsureSuccessfulResponse(response);
        // The declared length must equal the expected size exactly, so an expected 1000 with a
        // Content-Length of 999 is rejected.
        if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
            throw new PatchSecurityException("Patch dosyasının bildirilen HTTP boyutu manifest ile eşleşmiyor.");
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        const FileOptions options = FileOptions.Asynchronous | FileOptions.WriteThrough;
        // CreateNew throws if the path already exists, so an existing file is not overwritten;
        // FileShare.None keeps other handles out while writing.
        await using FileStream destination = new(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, options);
        // The expected size is also the upper bound, so a longer body fails mid-stream, and a
        // shorter one is caught by the length check below.
        await CopyBoundedAsync(source, destination, expectedSize, progress, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Asks the OS to write the data through to the storage device before the size check.
        destination.Flush(flushToDisk: true);
        // For example, expected 1000 with no Content-Length and a body that ends after 900 bytes
        // gives a Length of 900, and this throws.
        if (destination.Length != expectedSize) throw new PatchSecurityException("İndirilen patch dosyasının boyutu manifest ile eşleşmiyor.");
    }

    public void Dispose() => _client.Dispose();

    private async Task ValidateUriAsync(Uri uri, CancellationToken cancellationToken)
    {
        if (uri is null || !uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            throw new PatchSecurityException("Patch adresi mutlak ve kimlik bilgisiz olmalıdır.");
        // An http URI passes this check only when the origin itself is http.
        if (!SameOrigin(_origin, uri))
            throw new PatchSecurityException("Patch dosyası manifest ile aynı HTTPS origin üzerinde olmalıdır.");
        // An https URI that matched the origin needs no DNS lookup.
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return;
        if (!_allowLoopbackHttpForTests || !uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            throw new PatchSecurityException("Patch indirmeleri HTTPS kullanmalıdır.");

        IPAddress[] addresses = await _resolver.ResolveAsync(uri.DnsSafeHost, cancellationToken).ConfigureAwait(false);
        if (addresses.Length == 0 || addresses.Any(address => !IPAddress.IsLoopback(address)))
            throw new PatchSecurityException("Test HTTP yetkisi yalnızca gerçekten loopback çözümlenen adreslerde kullanılabilir.");
    }

    private static bool SameOrigin(Uri left, Uri right)
        => left.Scheme.Equals(right.Scheme, StringComparison.OrdinalIgnoreCase)
            && left.IdnHost.Equals(right.IdnHost, StringComparison.OrdinalIgnoreCase)
            && EffectivePort(left) == EffectivePort(right);

    private static int EffectivePort(Uri uri) => uri.IsDefaultPort
        ? uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80
        : uri.Port;

    private static void EnsureSuccessfulResponse(HttpResponseMessage response)
    {
        int code = (int)response.StatusCode;
        // A 3xx becomes a PatchSecurityException instead of being followed; any other non-2xx
        // raises HttpRequestException.
        if (code is >= 300 and < 400)
            throw new PatchSecurityException("Patch sunucusu yönlendirme döndürdü; yönlendirmeler kabul edilmez.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Patch sunucusu {code} durum kodu döndürdü.");
    }

    private static async Task CopyBoundedAsync(Stream source, Stream destination, long maximumBytes, CancellationToken cancellationToken)
        => await CopyBoundedAsync(source, destination, maximumBytes, progress: null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// With a 200,000-byte limit, the first 131,072-byte read is written and reported, and the
    /// second read brings the total to 262,144, which throws before that chunk is written.
    /// </summary>
    private static async Task CopyBoundedAsync(Stream source, Stream destination, long maximumBytes, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // checked turns an overflow of the running total into an OverflowException.
            total = checked(total + read);
            if (total > maximumBytes) throw new PatchSecurityException("İndirilen veri izin verilen boyutu aşıyor.");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            progress?.Report(total);
        }
    }

    private static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false
    };
}
