/*
 * Holds the init-only settings for a patch run: game root, channel, manifest address, enabled
 * flag, named trusted public keys, a loopback-HTTP test switch, and limits that default to a new
 * instance.
 */
using System.Text.Json;

namespace LanvaRel.Patching;

public sealed class PatchOptions
{
    public required string GameRoot { get; init; }
    public required string Channel { get; init; }
    public required Uri ManifestUri { get; init; }
    public required bool IsEnabled { get; init; }
    public required IReadOnlyDictionary<string, byte[]> TrustedSubjectPublicKeys { get; init; }
    public bool AllowLoopbackHttpForTests { get; init; }
    public PatchLimits Limits { get; init; } = new();
}
