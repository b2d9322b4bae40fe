namespace ValroTor.Infrastructure;

/// <summary>
/// ValroTor.config.json as read by LauncherConfigurationLoader; sections are nullable so the
/// loader can report a missing one, or upgrade the known legacy file that lacks authentication.
/// </summary>
internal sealed class LauncherConfiguration
{
    public required string ServerHostName { get; init; }

    public AuthenticationConfiguration? Authentication { get; init; }

    public PatchConfiguration? Patch { get; init; }

    public LauncherUpdateConfiguration? LauncherUpdate { get; init; }
}

internal sealed class AuthenticationConfiguration
{
    public required string LoginUri { get; init; }
}

internal sealed class PatchConfiguration
{
    public required string ManifestUri { get; init; }

    public required string Channel { get; init; }

    public required bool IsEnabled { get; init; }
}

internal sealed class LauncherUpdateConfiguration
{
    public required string ManifestUri { get; init; }

    public required string Channel { get; init; }

    public required bool IsEnabled { get; init; }
}
