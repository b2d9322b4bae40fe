using System.Text.Json.Serialization;

namespace LanvaRel.Patching;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(SignedPatchEnvelope))]
[JsonSerializable(typeof(PatchPayload))]
[JsonSerializable(typeof(PatchJournal))]
[JsonSerializable(typeof(InstalledPatchState))]
internal sealed partial class PatchJsonContext : JsonSerializerContext
{
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(LauncherUpdatePayload))]
[JsonSerializable(typeof(InstalledLauncherUpdateState))]
internal sealed partial class LauncherUpdateJsonContext : JsonSerializerContext
{
}
