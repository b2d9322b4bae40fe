namespace LanvaRel.Patching;

/// <summary>
/// Upper bounds for one release, checked against the signed manifest before anything is
/// downloaded.
/// </summary>
public sealed class PatchLimits
{
    public int MaximumManifestBytes { get; init; } = 1024 * 1024;
    public int MaximumFileCount { get; init; } = 20_000;
    public long MaximumFileBytes { get; init; } = 4L * 1024 * 1024 * 1024;
    public long MaximumReleaseBytes { get; init; } = 32L * 1024 * 1024 * 1024;

    public void Validate()
    {
        // The manifest is held in one array and its Base64 text may be twice the limit, so the
        // doubled value must still fit in an int.
        if (MaximumManifestBytes is < 1 or > int.MaxValue / 2)
            throw new ArgumentOutOfRangeException(nameof(MaximumManifestBytes));
        if (MaximumFileCount < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumFileCount));
        if (MaximumFileBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumFileBytes));
        if (MaximumReleaseBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumReleaseBytes));
    }
}
