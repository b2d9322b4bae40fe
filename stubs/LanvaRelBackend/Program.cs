// Stand-in for LanvaRel's backend, which cannot be had here: one HTTPS program that answers the
// login API from the accounts given to it and serves a folder of files, plus the publisher that
// writes signed game-patch and launcher manifests with the library's own types and codecs, signed
// with the development key in stubs/dev-signing-key.pem.
//
//   serve --root DIR --cert PEM --key PEM --account USER:PASSWORD [--account …]
//   publish-patch --source DIR --root DIR --manifest PATH --sequence N --channel C --title T --version V [--note N …]
//   publish-launcher --executable FILE --root DIR --manifest PATH --sequence N --channel C --version V
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanvaRel.Patching;

const string KeyId = "lanvarel-dev-2026";
var options = new Dictionary<string, List<string>>();
for (int index = 1; index + 1 < args.Length; index += 2)
{
    string name = args[index].TrimStart('-');
    if (!options.TryGetValue(name, out var values))
        options[name] = values = [];
    values.Add(args[index + 1]);
}

string Option(string name) => options.TryGetValue(name, out var values)
    ? values[0]
    : throw new ArgumentException($"--{name} is required.");

switch (args.FirstOrDefault())
{
    case "serve":
        Serve();
        break;
    case "publish-patch":
        PublishPatch();
        break;
    case "publish-launcher":
        PublishLauncher();
        break;
    default:
        Console.Error.WriteLine("usage: serve | publish-patch | publish-launcher (see the top of Program.cs)");
        return 2;
}

return 0;

void Serve()
{
    string root = Path.GetFullPath(Option("root"));
    var accounts = options["account"].Select(account => account.Split(':', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
    var builder = WebApplication.CreateBuilder();
    var certificate = X509Certificate2.CreateFromPemFile(Option("cert"), Option("key"));
    builder.WebHost.ConfigureKestrel(kestrel =>
        kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
    var app = builder.Build();

    app.MapPost("/v1/auth/login", async (HttpRequest request) =>
    {
        var login = await JsonSerializer.DeserializeAsync<LoginRequest>(request.Body, JsonSerializerOptions.Web);
        if (login?.Username is null || login.Password is null ||
            !accounts.TryGetValue(login.Username, out string? password) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(login.Password)))
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        return Results.Json(new LoginResponse("ok", Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), 300));
    });
    app.MapGet("/{**path}", (string path) =>
    {
        string file = Path.GetFullPath(Path.Combine(root, path));
        return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
            ? Results.File(file, "application/octet-stream")
            : Results.NotFound();
    });
    app.Run();
}

void PublishPatch()
{
    string source = Path.GetFullPath(Option("source"));
    string manifest = Path.Combine(Option("root"), Option("manifest"));
    string sequence = Option("sequence");
    string filesFolder = Path.Combine(Path.GetDirectoryName(manifest)!, "files", sequence);
    var entries = new List<PatchFileEntry>();
    foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        string relative = Path.GetRelativePath(source, file).Replace(Path.DirectorySeparatorChar, '/');
        string target = Path.Combine(filesFolder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(file, target, overwrite: true);
        byte[] bytes = File.ReadAllBytes(file);
        entries.Add(new PatchFileEntry
        {
            Path = relative, Uri = $"files/{sequence}/{relative}", Size = bytes.Length, Sha256 = PatchCryptography.HashBytes(bytes)
        });
    }

    var payload = new PatchPayload
    {
        SchemaVersion = 1,
        ReleaseSequence = long.Parse(sequence),
        Channel = Option("channel"),
        Files = [.. entries],
        Title = Option("title"),
        VersionLabel = Option("version"),
        PublishedAtUtc = DateTimeOffset.UtcNow,
        Notes = options.TryGetValue("note", out var notes) ? [.. notes] : null
    };
    var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    WriteSigned(manifest, JsonSerializer.SerializeToUtf8Bytes(payload, json));
}

void PublishLauncher()
{
    string manifest = Path.Combine(Option("root"), Option("manifest"));
    string sequence = Option("sequence");
    string executableName = $"ValroTor-{sequence}.exe";
    Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
    File.Copy(Option("executable"), Path.Combine(Path.GetDirectoryName(manifest)!, executableName), overwrite: true);
    byte[] executable = File.ReadAllBytes(Option("executable"));
    WriteSigned(manifest, LauncherUpdateManifestCodec.SerializePayload(new LauncherUpdatePayload
    {
        SchemaVersion = 1,
        ReleaseSequence = long.Parse(sequence),
        Channel = Option("channel"),
        VersionLabel = Option("version"),
        PublishedAtUtc = DateTimeOffset.UtcNow,
        Uri = executableName,
        Size = executable.Length,
        Sha256 = PatchCryptography.HashBytes(executable)
    }));
}

void WriteSigned(string manifest, byte[] payload)
{
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dev-signing-key.pem")));
    Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
    File.WriteAllBytes(manifest, PatchManifestCodec.SerializeEnvelope(new SignedPatchEnvelope
    {
        PayloadBase64 = Convert.ToBase64String(payload),
        KeyId = KeyId,
        SignatureBase64 = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256))
    }));
    Console.WriteLine($"signed {manifest}");
}

internal sealed record LoginRequest(string? Username, string? Password);

internal sealed record LoginResponse(string Code, string Token, int ExpiresInSeconds);
