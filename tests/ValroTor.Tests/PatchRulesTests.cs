/*
 * Tests the patcher's path and download rules. PatchPathPolicy must reject a set of relative paths
 * and must join accepted ones under a root. HttpPatchTransport is run against a real HttpListener
 * on a loopback port. The constructor starts the listener and a background loop that serves it,
 * and Dispose closes it. xUnit makes a new class instance for each test, so each test gets a live
 * origin that answers /redirect with a 302 and every other path with the same ten bytes.
 */
using System.Net;
using LanvaRel.Patching;

namespace ValroTor.Tests;

public sealed class PatchPathPolicyTests
{
    /// <summary>
    /// Each case must raise PatchSecurityException. Here journal.json is refused as a bare
    /// root-level name, yet the next test accepts it under data.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("C:game.dat")]
    [InlineData("file.txt:stream")]
    [InlineData("/etc/passwd")]
    [InlineData("\\\\server\\share")]
    [InlineData("data//a.txt")]
    [InlineData("data/../../a.txt")]
    [InlineData("data/a.txt.")]
    [InlineData("data/a?.txt")]
    [InlineData("PROGRA~1/a.txt")]
    [InlineData("CON.txt")]
    [InlineData("data/.s4patch/state")]
    [InlineData("ValroTor.exe")]
    [InlineData("journal.json")]
    public void RefusesUnsafeRelativePaths(string path)
    {
        Assert.Throws<PatchSecurityException>(() => PatchPathPolicy.ValidateRelativePath(path));
    }

    [Fact]
    public void CombinesAllowedPathsUnderTheRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "game");

        // A backslash-separated input comes back rebuilt with the host's separator, which is why
        // the expected value is built with Path.Combine.
        Assert.Equal(Path.Combine("data", "journal.json"), PatchPathPolicy.ValidateRelativePath("data\\journal.json"));
        Assert.Equal(Path.Combine(root, "data", "a.txt"), PatchPathPolicy.CombineUnderRoot(root, "data/a.txt"));
        // The target is a sibling folder whose name begins with the root's own name, and refusal
        // is still expected.
        Assert.Throws<PatchSecurityException>(() => PatchPathPolicy.CombineUnderRoot(root, "../game2/a.txt"));
    }
}

public sealed class HttpPatchTransportTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Uri _origin;

    public HttpPatchTransportTests()
    {
        // Random.Next's upper bound is exclusive, so the port falls in 20000–59999. The origin
        // keeps the trailing slash that HttpListener prefixes require.
        int port = new Random().Next(20000, 60000);
        _origin = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(_origin.ToString());
        _listener.Start();
        // The serving loop is started without awaiting and ends when Dispose closes the listener.
        _ = ServeAsync();
    }

    [Fact]
    public async Task DownloadsFromTheSameLoopbackOriginWhenAllowed()
    {
        using var transport = new HttpPatchTransport(_origin, allowLoopbackHttpForTests: true);

        Assert.Equal("0123456789"u8.ToArray(), await transport.DownloadAsync(new Uri(_origin, "ten"), 10, CancellationToken.None));
    }

    [Fact]
    public async Task RefusesPlainHttpCrossOriginOversizeAndRedirects()
    {
        // strict lacks the loopback-HTTP allowance, so only transport can reach this plain-http
        // origin. The later cases use transport so that each one isolates a single other refusal.
        using var strict = new HttpPatchTransport(_origin);
        using var transport = new HttpPatchTransport(_origin, allowLoopbackHttpForTests: true);
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        await Assert.ThrowsAsync<PatchSecurityException>(() => strict.DownloadAsync(new Uri(_origin, "ten"), 10, CancellationToken.None));
        // Same host and scheme but the next port, which makes it a different origin.
        await Assert.ThrowsAsync<PatchSecurityException>(() => transport.DownloadAsync(new Uri($"http://127.0.0.1:{_origin.Port + 1}/ten"), 10, CancellationToken.None));
        // The served body is 10 bytes and the limit is 9.
        await Assert.ThrowsAsync<PatchSecurityException>(() => transport.DownloadAsync(new Uri(_origin, "ten"), 9, CancellationToken.None));
        await Assert.ThrowsAsync<PatchSecurityException>(() => transport.DownloadToFileAsync(new Uri(_origin, "ten"), file, 9, CancellationToken.None));
        await Assert.ThrowsAsync<PatchSecurityException>(() => transport.DownloadAsync(new Uri(_origin, "redirect"), 10, CancellationToken.None));
        // The refused file download must leave no file behind at the destination.
        Assert.False(File.Exists(file));
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            // The redirect points back at this same origin's ten-byte path, so refusing it checks
            // redirects alone and not cross-origin rules.
            if (context.Request.Url!.AbsolutePath == "/redirect")
            {
                context.Response.StatusCode = 302;
                context.Response.RedirectLocation = new Uri(_origin, "ten").ToString();
            }
            else
            {
                context.Response.ContentLength64 = 10;
                await context.Response.OutputStream.WriteAsync("0123456789"u8.ToArray());
            }

            context.Response.Close();
        }
    }
}
