/*
 * Tests the login-and-launch path end to end with a fake HTTP handler and a recording game client.
 * Further tests cover the login client's refusal of bad responses, the configuration loader's
 * strict checks, and the self-update helper's argument and request-hash checks. Each test works in
 * a TestSite that provides a temporary install root.
 */
using System.Net;
using System.Text;
using LanvaRel.Patching;
using ValroTor.Application;
using ValroTor.Infrastructure;

namespace ValroTor.Tests;

public sealed class LauncherTests
{
    private static readonly Uri LoginUri = new("https://api.lanvarel.example/v1/auth/login");
    /// <summary>
    /// Sixty-four lowercase hex characters; the malformed cases show that a three-letter token such
    /// as ABC is refused.
    /// </summary>
    private static readonly string Token = new('a', 64);

    [Fact]
    public async Task LogsInResolvesTheServerAndStartsTheGameClient()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The recording game client is a shell script.");
        using var site = new TestSite();
        string client = site.PathOf("S4Client.exe");
        // The script writes the arguments to args.tmp and then renames it to args.txt, so the
        // polling loop below never reads a partly written file.
        File.WriteAllText(client, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.tmp\" && mv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var handler = new LoginHandler(HttpStatusCode.OK, $"{{\"code\":\"ok\",\"token\":\"{Token}\",\"expiresInSeconds\":300}}");
        using var service = site.CreatePatchService();
        // The real DNS resolver turns localhost into the address expected in the arguments below,
        // 127.0.0.1.
        var application = new LauncherApplication(
            "localhost",
            new DisabledLauncherUpdateCoordinator(),
            new PatchCoordinator(service),
            new DnsServerAddressResolver(),
            new HttpsLauncherLoginClient(new HttpClient(handler), LoginUri),
            new GameProcessLauncher(site.Root));

        await application.AuthenticateAndLaunchGameAsync(new LauncherLoginRequest("oyuncu", "gizli"), CancellationToken.None);

        // Checks the exact camelCase JSON that the login client sends.
        Assert.Equal("{\"username\":\"oyuncu\",\"password\":\"gizli\"}", handler.Body);
        string arguments = site.PathOf("args.txt");
        // The client runs on its own, so the file may appear only after the launch call returns;
        // this waits up to 100 × 50 ms = 5 seconds.
        for (int attempt = 0; attempt < 100 && !File.Exists(arguments); attempt++)
            await Task.Delay(50);
        Assert.Equal(["-rc:eu", "-lac:eng", "-auth_server_ip:127.0.0.1", "-token:" + Token], File.ReadAllLines(arguments));
    }

    /// <summary>
    /// The 200 cases show that the code must be exactly lowercase ok, and that lifetimes of 0 and
    /// 301 are refused while the first test accepts 300.
    /// </summary>
    [Theory]
    [InlineData(401, "", "hatalı")]
    [InlineData(429, "", "Çok fazla")]
    [InlineData(503, "", "ulaşılamıyor")]
    [InlineData(200, "big", "boyuttan büyük")]
    [InlineData(200, "{\"code\":\"OK\",\"token\":\"TOKEN\",\"expiresInSeconds\":300}", "geçersiz bir yanıt")]
    [InlineData(200, "{\"code\":\"ok\",\"token\":\"ABC\",\"expiresInSeconds\":300}", "oturum anahtarı")]
    [InlineData(200, "{\"code\":\"ok\",\"token\":\"TOKEN\",\"expiresInSeconds\":0}", "oturum süresi")]
    [InlineData(200, "{\"code\":\"ok\",\"token\":\"TOKEN\",\"expiresInSeconds\":301}", "oturum süresi")]
    public async Task RefusesFailedOrMalformedLogins(int status, string body, string message)
    {
        // "big" becomes a 5,000-character body of spaces, which must be refused as too large;
        // other bodies get the 64-character token in place of TOKEN.
        body = body == "big" ? new string(' ', 5000) : body.Replace("TOKEN", Token);
        var client = new HttpsLauncherLoginClient(new HttpClient(new LoginHandler((HttpStatusCode)status, body)), LoginUri);

        // Any exception type is accepted; only the Turkish message fragment is checked.
        var exception = await Assert.ThrowsAnyAsync<Exception>(
            () => client.AuthenticateAsync(new LauncherLoginRequest("oyuncu", "gizli"), CancellationToken.None));
        Assert.Contains(message, exception.Message);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("legacy", null)]
    [InlineData("duplicate", "yinelenen")]
    [InlineData("login", "loginUri")]
    [InlineData("channel", "channel")]
    [InlineData("query", "manifestUri")]
    public void LoadsTheConfigurationOnlyWhenItIsStrictAndTrusted(string variant, string? message)
    {
        using var site = new TestSite();
        // Starts from the configuration file copied beside the test assembly, so each variant is a
        // text edit of the shipped configuration.
        string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, LauncherConfigurationLoader.FileName));
        json = variant switch
        {
            "legacy" => json.Replace("  \"authentication\": {\n    \"loginUri\": \"https://api.lanvarel.example/v1/auth/login\"\n  },\n", ""),
            "duplicate" => json.Replace("\"serverHostName\"", "\"serverHostName\": \"a.example\",\n  \"serverHostName\""),
            "login" => json.Replace("api.lanvarel.example", "evil.example"),
            "channel" => json.Replace("\"playtest\"", "\"play test\""),
            "query" => json.Replace("launcher/manifest-next.json", "launcher/manifest-next.json?x=1"),
            _ => json
        };
        // Guards the legacy edit: if the file's layout changes and Replace matches nothing, this
        // fails rather than letting legacy quietly test the valid file.
        Assert.Equal(variant != "legacy", json.Contains("authentication"));
        File.WriteAllText(site.PathOf(LauncherConfigurationLoader.FileName), json);

        if (message is null)
        {
            var configuration = LauncherConfigurationLoader.Load(site.Root);
            // This also holds for legacy, so a configuration without an authentication block still
            // yields this login URI.
            Assert.Equal(LoginUri.ToString(), configuration.Authentication!.LoginUri);
            Assert.Equal("playtest", configuration.Patch!.Channel);
        }
        else
        {
            // Each refusal is an InvalidDataException whose message names the offending key or,
            // for a duplicate key, contains yinelenen.
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => LauncherConfigurationLoader.Load(site.Root)).Message);
        }
    }

    [Fact]
    public void HelperRefusesRequestFileWhoseHashDoesNotMatch()
    {
        using var site = new TestSite();
        string request = site.PathOf("request.json");
        File.WriteAllText(request, "{}");
        // The request file holds {} but the hash passed is of { }, so the contents cannot match
        // the expected hash.
        var invocation = LauncherSelfUpdateHelper.ParseHelperInvocation(
            ["--apply-launcher-update", request, PatchCryptography.HashBytes("{ }"u8), "4242"]);

        Assert.Throws<InvalidDataException>(() => LauncherSelfUpdateHelper.ReadVerifiedRequest(invocation));
        // With only the flag and the path, and neither the hash nor the fourth argument, parsing
        // is refused outright.
        Assert.Throws<ArgumentException>(() => LauncherSelfUpdateHelper.ParseHelperInvocation(["--apply-launcher-update", request]));
    }

    private sealed class LoginHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request must go to the login URI; any other address fails the test from inside
            // the handler.
            Assert.Equal(LoginUri, request.RequestUri);
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
