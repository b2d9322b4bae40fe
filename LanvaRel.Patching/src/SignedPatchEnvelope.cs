namespace LanvaRel.Patching;

/// <summary>
/// Manifest as served: the Base64 payload bytes and the signature over exactly those bytes.
/// </summary>
public sealed class SignedPatchEnvelope
{
    public required string PayloadBase64 { get; init; }

    public required string KeyId { get; init; }

    public required string SignatureBase64 { get; init; }
}
