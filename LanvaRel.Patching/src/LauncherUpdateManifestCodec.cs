/*
 * Converts launcher update payloads and signed envelopes to and from UTF-8 JSON through
 * source-generated serializer contexts. Both decoders reject duplicate property names before
 * deserializing and then require their mandatory fields. Every parse failure is reported as
 * PatchSecurityException carrying the parser's message. The envelope is checked only for shape
 * here, with no signature verification.
 */
using System.Text.Json;

namespace LanvaRel.Patching;

/// <summary>Launcher güncelleme manifest payload alanını strict şekilde serileştirir, doğrular ve çözümleyebilir hâle getirir.</summary>
public static class LauncherUpdateManifestCodec
{
    public static byte[] SerializePayload(LauncherUpdatePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return JsonSerializer.SerializeToUtf8Bytes(payload, LauncherUpdateJsonContext.Default.LauncherUpdatePayload);
    }

    public static byte[] SerializeEnvelope(SignedPatchEnvelope envelope)
    {
        return PatchManifestCodec.SerializeEnvelope(envelope);
    }

    public static LauncherUpdatePayload DeserializePayload(ReadOnlySpan<byte> utf8Json)
    {
        try
        {
            // This check runs first because System.Text.Json would otherwise accept a repeated
            // property and keep its last value.
            StrictJsonValidator.RejectDuplicateProperties(utf8Json);
            // A JSON literal null deserializes to null and is rejected here.
            LauncherUpdatePayload payload = JsonSerializer.Deserialize(utf8Json, LauncherUpdateJsonContext.Default.LauncherUpdatePayload)
                ?? throw new PatchSecurityException("Launcher güncelleme manifest payload alanı boş.");
            if (payload.Channel is null
                || payload.VersionLabel is null
                || payload.Uri is null
                || payload.Sha256 is null)
            {
                throw new PatchSecurityException("Launcher güncelleme manifest payload alanı zorunlu alanları içermiyor.");
            }
            return payload;
        }
        catch (JsonException exception)
        {
            // A PatchSecurityException raised inside the try passes through unchanged, and only
            // parser errors are wrapped.
            throw new PatchSecurityException("Launcher güncelleme manifest payload alanı geçerli strict JSON değil: " + exception.Message);
        }
    }

    public static SignedPatchEnvelope DeserializeEnvelope(ReadOnlySpan<byte> utf8Json)
    {
        try
        {
            StrictJsonValidator.RejectDuplicateProperties(utf8Json);
            SignedPatchEnvelope envelope = JsonSerializer.Deserialize(utf8Json, PatchJsonContext.Default.SignedPatchEnvelope)
                ?? throw new PatchSecurityException("Launcher güncelleme manifest zarfı boş.");
            // Values made only of whitespace count as missing, and KeyId may be at most 128
            // characters long.
            if (string.IsNullOrWhiteSpace(envelope.PayloadBase64)
                || string.IsNullOrWhiteSpace(envelope.KeyId)
                || envelope.KeyId.Length > 128
                || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
            {
                throw new PatchSecurityException("Launcher güncelleme manifest zarfı zorunlu alanları içermiyor.");
            }
            return envelope;
        }
        catch (JsonException exception)
        {
            throw new PatchSecurityException("Launcher güncelleme manifest zarfı geçerli strict JSON değil: " + exception.Message);
        }
    }
}
