using System.Text.Json;

namespace LanvaRel.Patching;

/// <summary>Publishing side: writes a signed manifest envelope as the launcher reads it.</summary>
public static class PatchManifestCodec
{
    public static byte[] SerializeEnvelope(SignedPatchEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return JsonSerializer.SerializeToUtf8Bytes(envelope, PatchJsonContext.Default.SignedPatchEnvelope);
    }
}
