using System.Text.Json.Serialization;

namespace ValroTor.Infrastructure;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(LauncherAuthenticationRequest))]
[JsonSerializable(typeof(LauncherAuthenticationResponse))]
internal sealed partial class LauncherAuthenticationJsonContext : JsonSerializerContext
{
}
