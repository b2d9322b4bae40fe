using System.Text.Json.Serialization;

namespace ValroTor.Infrastructure
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
    [JsonSerializable(typeof(LauncherConfiguration))]
    [JsonSerializable(typeof(LauncherUpdateHelperRequest))]
    internal sealed partial class LauncherJsonContext : JsonSerializerContext
    {
    }
}
