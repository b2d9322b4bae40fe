/*
 * Data shapes for patch releases: a payload listing files with their download location, size and
 * SHA-256 hash, public records that report release details, progress and outcome, and internal
 * records for installed state and a per-file journal. They hold no logic and are plain containers
 * passed between other code. Members marked required must be set when an instance is created, and
 * all members are fixed after creation except the journal's Phase.
 */
using System.Text.Json.Serialization;

namespace LanvaRel.Patching;

public sealed class PatchPayload
{
    public required int SchemaVersion { get; init; }

    public required long ReleaseSequence { get; init; }

    public required string Channel { get; init; }

    public required PatchFileEntry[] Files { get; init; }

    /// <summary>
    /// The optional members below are left out of written JSON when null, so a payload without them
    /// serializes with no key at all rather than an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VersionLabel { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? PublishedAtUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Notes { get; init; }
}

public sealed record PatchReleaseInfo(
    long ReleaseSequence,
    string Channel,
    string? VersionLabel,
    string? Title,
    DateTimeOffset? PublishedAtUtc,
    IReadOnlyList<string> Notes,
    long TotalBytes,
    int FileCount);

public sealed record PatchProgress(
    PatchStage Stage,
    PatchReleaseInfo? Release,
    string? CurrentFile,
    int CompletedFiles,
    int TotalFiles,
    long DownloadedBytes,
    long TotalBytes);

public sealed record PatchExecutionResult(
    PatchOutcome Outcome,
    PatchReleaseInfo? Release);

public sealed class PatchFileEntry
{
    public required string Path { get; init; }

    public required string Uri { get; init; }

    public required long Size { get; init; }

    public required string Sha256 { get; init; }
}

internal sealed class InstalledPatchState
{
    public required int SchemaVersion { get; init; }

    public required long ReleaseSequence { get; init; }

    public required string Channel { get; init; }

    public required string PayloadSha256 { get; init; }
}

internal sealed class PatchJournal
{
    public required int SchemaVersion { get; init; }

    /// <summary>
    /// Phase alone has a setter, so an existing journal's phase can be changed in place while its
    /// release, channel, hash and entries stay as created.
    /// </summary>
    public required string Phase { get; set; }

    public required long ReleaseSequence { get; init; }

    public required string Channel { get; init; }

    public required string PayloadSha256 { get; init; }

    public required JournalEntry[] Entries { get; init; }
}

internal sealed class JournalEntry
{
    public required string RelativePath { get; init; }

    public required string StagedRelativePath { get; init; }

    public required string BackupRelativePath { get; init; }

    public required bool TargetExisted { get; init; }

    public required string OriginalSha256 { get; init; }

    public required string NewSha256 { get; init; }
}
