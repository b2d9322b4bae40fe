using System.Text.Json;

namespace LanvaRel.Patching;

/// <summary>
/// Record of the installed launcher release, kept in its own folder of the workspace so it never
/// meets the game patch state.
/// </summary>
internal sealed class LauncherUpdateStateStore
{
    private readonly string _workspace;

    public LauncherUpdateStateStore(string installRoot)
    {
        // The same workspace and state path that LauncherUpdateService builds, so
        // preparation.StatePath points at this file.
        _workspace = Path.Combine(LauncherUpdateSecurity.NormalizeInstallRoot(installRoot), ".s4patch");
        StatePath = Path.Combine(_workspace, "launcher-update", "installed-state.json");
    }

    public string StatePath { get; }

    public async Task<InstalledLauncherUpdateState?> ReadAsync(CancellationToken cancellationToken)
    {
        // Path checked before File.Exists, so a missing file returns null and existing files are
        // only read from under the workspace.
        LauncherUpdateSecurity.EnsurePathUnderRoot(_workspace, StatePath, allowMissing: true);
        if (!File.Exists(StatePath))
            return null;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(StatePath, cancellationToken).ConfigureAwait(false);
            // Duplicate keys are rejected before deserializing, because the serializer alone would
            // silently keep one of them.
            StrictJsonValidator.RejectDuplicateProperties(bytes);
            InstalledLauncherUpdateState state = JsonSerializer.Deserialize(
                    bytes, LauncherUpdateJsonContext.Default.InstalledLauncherUpdateState)
                ?? throw new PatchRepairRequiredException("Launcher güncelleme durum dosyası boş.");
            // Only schema 1 with a positive sequence, a channel and two lowercase-hex hashes is
            // accepted.
            if (state.SchemaVersion != 1
                || state.ReleaseSequence <= 0
                || string.IsNullOrWhiteSpace(state.Channel)
                || !LauncherUpdateSecurity.IsLowerHexSha256(state.PayloadSha256)
                || !LauncherUpdateSecurity.IsLowerHexSha256(state.ExecutableSha256))
            {
                throw new PatchRepairRequiredException("Launcher güncelleme durum dosyası geçersiz.");
            }
            return state;
        }
        catch (JsonException exception)
        {
            throw new PatchRepairRequiredException(
                "Launcher güncelleme durum dosyası strict JSON doğrulamasından geçemedi.",
                exception);
        }
    }

    public async Task WriteAsync(InstalledLauncherUpdateState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(state, LauncherUpdateJsonContext.Default.InstalledLauncherUpdateState);
        // The temporary file sits next to the state file, so the move stays within one folder.
        string temporaryPath = StatePath + ".tmp";
        LauncherUpdateSecurity.EnsurePathUnderRoot(_workspace, temporaryPath, allowMissing: true);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        // Written to a temporary file and flushed to disk before the move, so a reader sees either
        // the old or the new state.
        await using (var stream = new FileStream(
                         temporaryPath,
                         FileMode.Create,
                         FileAccess.Write,
                         FileShare.None,
                         bufferSize: 4096,
                         FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            // FlushAsync empties the stream buffer; Flush(true) then asks the OS to write the
            // bytes to disk.
            stream.Flush(flushToDisk: true);
        }
        // Checked once more just before the move replaces the state file.
        LauncherUpdateSecurity.EnsurePathUnderRoot(_workspace, StatePath, allowMissing: true);
        File.Move(temporaryPath, StatePath, overwrite: true);
    }

    public async Task RestoreAsync(InstalledLauncherUpdateState? original, CancellationToken cancellationToken)
    {
        // No original means the update was the first one, so the file it wrote is removed.
        if (original is null)
            LauncherUpdateSecurity.DeleteFileChecked(_workspace, StatePath);
        else
            await WriteAsync(original, cancellationToken).ConfigureAwait(false);
    }
}
