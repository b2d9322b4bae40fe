/*
 * Records describing a launcher release and its handling: a payload with download address, size
 * and SHA-256 hash; a release summary without the address; the paths and hashes for staging a
 * replacement executable; and a check result that pairs an outcome with an optional release and
 * preparation.
 */
namespace LanvaRel.Patching;
public sealed record LauncherUpdatePayload
{
    public required int SchemaVersion { get; init; }
    public required long ReleaseSequence { get; init; }
    public required string Channel { get; init; }
    public required string VersionLabel { get; init; }
    public required DateTimeOffset PublishedAtUtc { get; init; }
    public required string Uri { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
}

public sealed record LauncherUpdateReleaseInfo(
    long ReleaseSequence,
    string Channel,
    string VersionLabel,
    DateTimeOffset PublishedAtUtc,
    long Size,
    string Sha256);

/// <summary>
/// Keeps three hashes apart (current, new and payload), alongside the staged, target and backup
/// executable paths and a state file path.
/// </summary>
public sealed record LauncherUpdatePreparation(
    string InstallRoot,
    string StagedExecutablePath,
    string TargetExecutablePath,
    string BackupExecutablePath,
    string StatePath,
    string CurrentSha256,
    string NewSha256,
    string PayloadSha256,
    long ExecutableSize,
    long ReleaseSequence,
    string Channel,
    string VersionLabel);

/// <summary>
/// Release and Preparation are nullable, so callers must test them before use.
/// </summary>
public sealed record LauncherUpdateCheckResult(
    LauncherUpdateOutcome Outcome,
    LauncherUpdateReleaseInfo? Release,
    LauncherUpdatePreparation? Preparation);
