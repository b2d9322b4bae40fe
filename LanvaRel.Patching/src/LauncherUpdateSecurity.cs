namespace LanvaRel.Patching;

/// <summary>Path and metadata rules shared by the launcher update check and its applier.</summary>
internal static class LauncherUpdateSecurity
{
    /// <summary>
    /// Shared with the service constructor and ValidatePayload, so options, manifest and
    /// preparation all meet the same 64-character limits.
    /// </summary>
    internal const int MaximumChannelLength = 64;
    internal const int MaximumVersionLabelLength = 64;

    public static string NormalizeInstallRoot(string installRoot)
    {
        if (string.IsNullOrWhiteSpace(installRoot))
            throw new PatchSecurityException("Launcher kurulum dizini boş olamaz.");
        // Full path first, then the trailing separator is dropped, so "C:\Game\" and "C:\Game"
        // give one root; a drive root such as "C:\" keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
    }

    public static void EnsurePathUnderRoot(string root, string path, bool allowMissing)
        => PatchPathPolicy.EnsureNoReparsePoints(root, path, allowMissing);

    public static void DeleteFileChecked(string root, string path) => PatchService.DeleteFileChecked(root, path);

    public static void ValidatePreparationMetadata(LauncherUpdatePreparation preparation)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        string[] values =
        [
            preparation.InstallRoot, preparation.StagedExecutablePath, preparation.TargetExecutablePath,
            preparation.BackupExecutablePath, preparation.StatePath, preparation.CurrentSha256,
            preparation.NewSha256, preparation.PayloadSha256, preparation.Channel, preparation.VersionLabel
        ];
        // Any is evaluated first, so Channel and VersionLabel are known to be non-null before
        // their Length is read.
        if (values.Any(string.IsNullOrWhiteSpace)
            || preparation.Channel.Length > MaximumChannelLength
            || preparation.VersionLabel.Length > MaximumVersionLabelLength)
        {
            throw new PatchSecurityException("Launcher güncelleme hazırlık bilgileri eksik veya geçersiz.");
        }
    }

    public static bool IsLowerHexSha256(string? value) => PatchService.IsLowerHexSha256(value);
}
