namespace LanvaRel.Patching;

/// <summary>
/// The result of applying one launcher update request.
/// </summary>
/// <param name="Outcome">The final application outcome.</param>
/// <param name="TargetExecutablePath">The launcher executable that will be started after the filesystem swap, or the detected launcher for no-op and failure outcomes.</param>
public sealed record LauncherUpdateApplyResult(
    LauncherUpdateApplyOutcome Outcome,
    string TargetExecutablePath);

/// <summary>
/// Parameters for applying a verified launcher update.
/// </summary>
public sealed record LauncherUpdateApplyRequest
{
    /// <summary>
    /// The prepared payload location and verified metadata.
    /// </summary>
    public required LauncherUpdatePreparation Preparation { get; init; }

    /// <summary>
    /// The current launcher process that must exit before the filesystem swap.
    /// </summary>
    public required int ParentProcessId { get; init; }

    /// <summary>
    /// The maximum time to wait for the current launcher process to exit.
    /// </summary>
    public TimeSpan ParentExitTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether to restart the replaced launcher after a successful swap.
    /// </summary>
    public bool RestartLauncher { get; init; } = true;

    /// <summary>
    /// Arguments to pass when restarting the launcher.
    /// </summary>
    public IReadOnlyList<string> RestartArguments { get; init; } = [];
}

/// <summary>
/// Record of which launcher update is installed. All members are required, so an instance cannot be
/// created without every value set; SchemaVersion identifies the layout of this record.
/// </summary>
internal sealed class InstalledLauncherUpdateState
{
    public required int SchemaVersion { get; init; }

    /// <summary>
    /// Sequence number of the installed release, a long so the count cannot overflow in practice.
    /// </summary>
    public required long ReleaseSequence { get; init; }

    public required string Channel { get; init; }

    /// <summary>
    /// SHA-256 of the applied update payload, kept separately from the executable hash below.
    /// </summary>
    public required string PayloadSha256 { get; init; }

    /// <summary>
    /// SHA-256 of the launcher executable installed by that update.
    /// </summary>
    public required string ExecutableSha256 { get; init; }
}
