namespace ValroTor.Infrastructure;

/// <summary>
/// Manifest signing keys the launcher trusts: key id → DER SubjectPublicKeyInfo (ECDSA P-256).
/// The one entry is the development key whose private half lives in stubs/ for the stand-in
/// publisher; a real release replaces it with the publisher's key.
/// </summary>
internal static class TrustedPatchKeys
{
    public static IReadOnlyDictionary<string, byte[]> All { get; } = new Dictionary<string, byte[]>(StringComparer.Ordinal)
    {
        ["lanvarel-dev-2026"] = Convert.FromBase64String(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE882Deg2TfOT0fKdmb5nu9afn4NLf20m9DKWnJtOCcusd6jMJhUEspKUWNL3JEHR385yezjlWMpq3OI5I2JSv2w==")
    }.AsReadOnly();
}
