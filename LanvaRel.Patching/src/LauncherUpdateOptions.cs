/*
 * Holds the settings for a launcher update: install folder, launcher file name, release channel,
 * manifest address, an on/off switch, byte limits for manifest and executable, and public keys
 * keyed by subject name.
 */
namespace LanvaRel.Patching;
public sealed class LauncherUpdateOptions
{
    public const string RequiredLauncherExecutableName = "ValroTor.exe";
    public const int DefaultMaximumManifestBytes = 1024 * 1024;
    /// <summary>
    /// The 128L literal keeps the product in long arithmetic: 128 × 1024 × 1024 = 134,217,728
    /// bytes, half the 256 MiB ceiling below.
    /// </summary>
    public const long DefaultMaximumExecutableBytes = 128L * 1024 * 1024;
    public const long MaximumAllowedExecutableBytes = 256L * 1024 * 1024;

    public required string InstallRoot { get; init; }
    public string LauncherExecutableName { get; init; } = RequiredLauncherExecutableName;
    public required string Channel { get; init; }
    public required Uri ManifestUri { get; init; }
    public required bool IsEnabled { get; init; }
    public int MaximumManifestBytes { get; init; } = DefaultMaximumManifestBytes;
    public long MaximumExecutableBytes { get; init; } = DefaultMaximumExecutableBytes;
    public required IReadOnlyDictionary<string, byte[]> TrustedSubjectPublicKeys { get; init; }
}
