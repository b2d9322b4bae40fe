/*
 * Supplies the fixtures the patch tests share. TestSite creates a throwaway game root and a P-256
 * key pair, and registers the public key as trusted under KeyId. It publishes signed manifests and
 * file bytes into a MemoryTransport, which a PatchService built by CreatePatchService then reads.
 * MemoryTransport answers only from its dictionary and logs every requested URI, so tests can
 * change Files between runs and inspect Requests afterwards.
 */
using System.Text.Json;
using LanvaRel.Patching;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ValroTor.Tests;

/// <summary>
/// A temporary folder and a signing key of the test's own, as the publisher holds one; made with
/// Bouncy Castle, since Wine's CNG has no ECC.
/// </summary>
internal sealed class TestSite : IDisposable
{
    public const string KeyId = "test-key";
    public static readonly Uri ManifestUri = new("https://dl.test/patch/playtest/manifest.json");

    /// <summary>
    /// Each site makes its own fresh key, so no two sites trust the same key.
    /// </summary>
    private readonly AsymmetricCipherKeyPair _key = CreateKey();

    public TestSite()
    {
        Root = Path.Combine(Path.GetTempPath(), "valrotor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // Maps each key id to the DER-encoded SubjectPublicKeyInfo of a public key; only the
        // site's own key is listed.
        TrustedKeys = new Dictionary<string, byte[]>
        {
            [KeyId] = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_key.Public).GetDerEncoded()
        };
    }

    public string Root { get; }
    public Dictionary<string, byte[]> TrustedKeys { get; }
    public MemoryTransport Transport { get; } = new();

    public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

    /// <summary>
    /// The keyId parameter lets a test attach a valid signature to a key id that is not trusted.
    /// </summary>
    public byte[] Envelope(byte[] payload, string keyId = KeyId)
    {
        // PLAIN-ECDSA outputs r and s as fixed-length concatenated integers rather than a DER
        // sequence. The raw payload bytes are signed, not their Base64 form.
        ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, _key.Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        return PatchManifestCodec.SerializeEnvelope(new SignedPatchEnvelope
        {
            PayloadBase64 = Convert.ToBase64String(payload),
            KeyId = keyId,
            SignatureBase64 = Convert.ToBase64String(signer.GenerateSignature())
        });
    }

    /// <summary>Serves a signed game-patch release whose files are given as path → content.</summary>
    public void PublishPatch(long sequence, params (string Path, string Content)[] files)
    {
        // ToArray forces the Select, so every file's bytes are stored in Transport before the
        // manifest that lists them. Size is the UTF-8 byte count (4 for "yeni"), and Sha256 is
        // taken over those same bytes.
        var entries = files.Select(file =>
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(file.Content);
            Transport.Files[new Uri(ManifestUri, "files/" + file.Path)] = bytes;
            return new PatchFileEntry
            {
                Path = file.Path, Uri = "files/" + file.Path, Size = bytes.Length, Sha256 = PatchCryptography.HashBytes(bytes)
            };
        }).ToArray();
        var payload = new PatchPayload
        {
            SchemaVersion = 1, ReleaseSequence = sequence, Channel = "playtest", Files = entries,
            Title = "Test sürümü", VersionLabel = "v" + sequence, Notes = ["Birinci not", "İkinci not"]
        };
        // This overwrites any earlier manifest at the same URI, so calling PublishPatch again
        // replaces the release.
        Transport.Files[ManifestUri] = Envelope(JsonSerializer.SerializeToUtf8Bytes(payload, PatchJsonContext.Default.PatchPayload));
    }

    public PatchService CreatePatchService(bool isEnabled = true) => new(
        new PatchOptions
        {
            GameRoot = Root, Channel = "playtest", ManifestUri = ManifestUri, IsEnabled = isEnabled,
            TrustedSubjectPublicKeys = TrustedKeys
        },
        Transport,
        new SystemGameProcessProbe());

    public void Dispose()
    {
        // Deletes the whole temporary root, including any .s4patch state the service left behind.
        Directory.Delete(Root, recursive: true);
    }

    private static AsymmetricCipherKeyPair CreateKey()
    {
        IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
        // Prime256v1 is the NIST P-256 curve.
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }
}

/// <summary>Serves bytes from memory and records what was asked for.</summary>
internal sealed class MemoryTransport : IPatchTransport
{
    public Dictionary<Uri, byte[]> Files { get; } = [];
    public List<Uri> Requests { get; } = [];

    /// <summary>
    /// maximumBytes is ignored. The request is logged before the lookup, so a URI missing from
    /// Files still appears in Requests before the indexer throws KeyNotFoundException
    /// synchronously.
    /// </summary>
    public Task<byte[]> DownloadAsync(Uri uri, long maximumBytes, CancellationToken cancellationToken)
    {
        Requests.Add(uri);
        return Task.FromResult(Files[uri]);
    }

    public async Task DownloadToFileAsync(Uri uri, string destinationPath, long expectedSize, CancellationToken cancellationToken)
    {
        Requests.Add(uri);
        // expectedSize is ignored and the stored bytes are written as they are, so a size or hash
        // mismatch reaches the service unfiltered.
        await File.WriteAllBytesAsync(destinationPath, Files[uri], cancellationToken);
    }

    public void Dispose()
    {
    }
}
