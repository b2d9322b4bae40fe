/*
 * Applies a staged launcher executable in place once the launcher process that asked for it has
 * exited, and undoes the change if it cannot be completed. ApplyAsync validates the request and
 * waits for the parent process. It then takes a semaphore named per install root and checks the
 * preparation's paths and release sequence against the stored state. Finally it compares the
 * target's SHA-256 with the prepared old and new hashes to choose between recording only,
 * swapping, or refusing. File swaps and process starts go through ILauncherUpdatePlatform. On
 * failure, RollbackAsync and the state store put back both the executable and the recorded state,
 * and they always run with CancellationToken.None so a cancelled caller still gets the original
 * back.
 */
using System.Text;

namespace LanvaRel.Patching;

/// <summary>Parent process ayrıldıktan sonra önceden hazırlanmış launcher güncellemesini uygular/geri alır.</summary>
public sealed class LauncherUpdateApplier
{
    /// <summary>
    /// ValidateRequest enforces these limits on RestartArguments: at most 64 entries, each at most
    /// 2048 characters, so a list of 65 entries or one entry of 2049 characters is rejected.
    /// </summary>
    private const int MaximumRestartArgumentCount = 64;
    private const int MaximumRestartArgumentLength = 2048;

    /// <summary>
    /// Every process wait, file swap, restore and process start goes through this object, and the
    /// second constructor lets another ILauncherUpdatePlatform be injected.
    /// </summary>
    private readonly ILauncherUpdatePlatform _platform;

    /// <summary>
    /// Uses the real process and file system APIs.
    /// </summary>
    public LauncherUpdateApplier()
        : this(new SystemLauncherUpdatePlatform())
    {
    }

    public LauncherUpdateApplier(ILauncherUpdatePlatform platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    public async Task<LauncherUpdateApplyResult> ApplyAsync(
        LauncherUpdateApplyRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the wait, so a bad request fails at once instead of after the
        // parent has exited.
        ValidateRequest(request);
        LauncherUpdatePreparation preparation = request.Preparation;
        string installRoot = LauncherUpdateSecurity.NormalizeInstallRoot(preparation.InstallRoot);
        // Holds the staging and backup folders, and ValidatePreparationPaths also requires the
        // state file to lie under it.
        string workspace = Path.Combine(installRoot, ".s4patch");
        var stateStore = new LauncherUpdateStateStore(installRoot);

        // The wait comes before the gate and before any file access, so a timeout or cancellation
        // here leaves everything unchanged.
        await _platform.WaitForProcessExitAsync(
            request.ParentProcessId,
            request.ParentExitTimeout,
            cancellationToken).ConfigureAwait(false);

        using Semaphore gate = CreateSingleInstanceGate(installRoot);
        bool acquired = false;
        try
        {
            // A zero timeout makes this a try-acquire: a second applier for the same install root
            // fails immediately instead of queuing behind the first.
            acquired = gate.WaitOne(TimeSpan.Zero);
            if (!acquired)
                throw new InvalidOperationException("Başka bir launcher güncelleme işlemi yürütüyor.");

            ValidatePreparationPaths(preparation, installRoot, workspace, stateStore.StatePath);
            // This snapshot of the state before the run is what every failure path hands back to
            // RestoreAsync.
            InstalledLauncherUpdateState? originalState = await stateStore.ReadAsync(cancellationToken)
                .ConfigureAwait(false);
            ValidateReplay(originalState, preparation);

            if (!File.Exists(preparation.TargetExecutablePath))
                throw new FileNotFoundException("Güncellenecek launcher yürütülebilir dosyası bulunamadı.", preparation.TargetExecutablePath);

            string currentHash = await PatchCryptography.HashFileAsync(preparation.TargetExecutablePath, cancellationToken)
                .ConfigureAwait(false);
            // The target already has the new hash, so no swap is needed; only the state record is
            // written and the launcher is optionally restarted.
            if (currentHash.Equals(preparation.NewSha256, StringComparison.Ordinal))
            {
                try
                {
                    await stateStore.WriteAsync(CreateState(preparation), cancellationToken).ConfigureAwait(false);
                    if (request.RestartLauncher)
                        _platform.StartExecutable(preparation.TargetExecutablePath, installRoot, request.RestartArguments);
                }
                catch (Exception exception)
                {
                    // The executable was not touched on this path, so only the state record is
                    // rolled back.
                    await stateStore.RestoreAsync(originalState, CancellationToken.None).ConfigureAwait(false);
                    // Cancellation propagates unwrapped, and every other error becomes
                    // PatchRepairRequiredException.
                    if (exception is OperationCanceledException)
                        throw;
                    throw new PatchRepairRequiredException(
                        "Zaten güncel launcher başlatılamadı; önceki güncelleme durumu geri yüklendi.",
                        exception);
                }

                return new LauncherUpdateApplyResult(
                    LauncherUpdateApplyOutcome.AlreadyCurrent,
                    preparation.TargetExecutablePath);
            }

            // A hash that matches neither the old nor the new value means the file changed after
            // preparation, so nothing is replaced.
            if (!currentHash.Equals(preparation.CurrentSha256, StringComparison.Ordinal))
                throw new PatchSecurityException("Launcher hedefi güncelleme hazırlandıktan sonra değişti.");

            // The staged file is checked for size and hash right before the swap, so the bytes
            // installed are the ones that were prepared.
            await ValidateStagedExecutableAsync(preparation, workspace, cancellationToken).ConfigureAwait(false);
            // Clears any leftover backup from an earlier attempt, because ReplaceExecutable writes
            // the current target to this path.
            LauncherUpdateSecurity.DeleteFileChecked(workspace, preparation.BackupExecutablePath);

            bool executableReplaced = false;
            try
            {
                // After this call the old executable sits at BackupExecutablePath, which is where
                // RollbackAsync restores from.
                _platform.ReplaceExecutable(
                    preparation.StagedExecutablePath,
                    preparation.TargetExecutablePath,
                    preparation.BackupExecutablePath);
                // The target is checked again for containment after the swap and before it is
                // hashed.
                LauncherUpdateSecurity.EnsurePathUnderRoot(installRoot, preparation.TargetExecutablePath, true);

                string installedHash = await PatchCryptography.HashFileAsync(
                        preparation.TargetExecutablePath,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!installedHash.Equals(preparation.NewSha256, StringComparison.Ordinal))
                    throw new PatchSecurityException("Güncellenen launcher yürütülebilir dosyasının özeti doğrulanamadı.");

                // State is written only after the installed hash matches, so the record never
                // names NewSha256 for a file that failed verification.
                await stateStore.WriteAsync(CreateState(preparation), cancellationToken).ConfigureAwait(false);
                executableReplaced = true;
            }
            catch (Exception exception)
            {
                // If RollbackAsync finds the restored hash wrong, it throws its own
                // PatchRepairRequiredException, and that exception escapes in place of the wrapped
                // one.
                await RollbackAsync(preparation, installRoot, workspace, CancellationToken.None).ConfigureAwait(false);
                await stateStore.RestoreAsync(originalState, CancellationToken.None).ConfigureAwait(false);
                if (exception is OperationCanceledException)
                    throw;
                throw new PatchRepairRequiredException(
                    "Launcher güncellemesi uygulanamadı ve özgün yürütülebilir dosya geri yüklendi.",
                    exception);
            }

            if (!executableReplaced)
                throw new PatchRepairRequiredException("Launcher güncellemesi tamamlanamadı.");

            // Without a restart request the update is complete once the state is written.
            if (!request.RestartLauncher)
                return new LauncherUpdateApplyResult(LauncherUpdateApplyOutcome.Applied, preparation.TargetExecutablePath);

            try
            {
                _platform.StartExecutable(preparation.TargetExecutablePath, installRoot, request.RestartArguments);
            }
            catch (Exception exception)
            {
                // When the new launcher cannot start, the whole update is undone and the restored
                // original is started with the same arguments.
                await RollbackAsync(preparation, installRoot, workspace, CancellationToken.None).ConfigureAwait(false);
                await stateStore.RestoreAsync(originalState, CancellationToken.None).ConfigureAwait(false);
                try
                {
                    _platform.StartExecutable(preparation.TargetExecutablePath, installRoot, request.RestartArguments);
                }
                catch (Exception restartException)
                {
                    throw new PatchRepairRequiredException(
                        "Yeni launcher başlatılamadı; özgün dosya ve durum geri yüklendi ancak özgün launcher da başlatılamadı.",
                        new AggregateException(exception, restartException));
                }

                // The caller is told the update failed even though the fallback start succeeded.
                throw new PatchRepairRequiredException(
                    "Yeni launcher başlatılamadı; özgün dosya ve durum geri yüklenip yeniden başlatıldı.",
                    exception);
            }

            return new LauncherUpdateApplyResult(LauncherUpdateApplyOutcome.Applied, preparation.TargetExecutablePath);
        }
        finally
        {
            // The release happens only if the semaphore was taken; releasing a one-slot semaphore
            // that is already at its maximum throws SemaphoreFullException.
            if (acquired)
                gate.Release();
        }
    }

    /// <summary>
    /// Rejects a missing request or preparation, and a parent id that is non-positive or equal to
    /// this process. It also rejects a wait timeout outside (0, 5 minutes], and restart arguments
    /// that are null, too many or too long.
    /// </summary>
    private static void ValidateRequest(LauncherUpdateApplyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Preparation);
        if (request.ParentProcessId <= 0 || request.ParentProcessId == Environment.ProcessId)
            throw new ArgumentOutOfRangeException(nameof(request), "Beklenecek parent process kimliği geçersiz.");
        if (request.ParentExitTimeout <= TimeSpan.Zero || request.ParentExitTimeout > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(request), "Parent process bekleme süresi geçersiz.");
        if (request.RestartArguments is null
            || request.RestartArguments.Count > MaximumRestartArgumentCount
            || request.RestartArguments.Any(argument =>
                argument is null || argument.Length > MaximumRestartArgumentLength))
        {
            throw new ArgumentException("Launcher yeniden başlatma argümanları geçersiz.", nameof(request));
        }
    }

    /// <summary>
    /// Checks the hash formats, sequence, size and that the old and new hashes differ, then
    /// requires each path in the preparation to equal the one rebuilt here from the install root.
    /// For ReleaseSequence 12 the staging folder is workspace/launcher-update/staging/12- followed
    /// by the first 16 characters of PayloadSha256, and the backup is the executable name plus .bak
    /// in the matching backup folder.
    /// </summary>
    private static void ValidatePreparationPaths(
        LauncherUpdatePreparation preparation,
        string installRoot,
        string workspace,
        string expectedStatePath)
    {
        LauncherUpdateSecurity.ValidatePreparationMetadata(preparation);
        if (preparation.ReleaseSequence <= 0
            || !LauncherUpdateSecurity.IsLowerHexSha256(preparation.CurrentSha256)
            || !LauncherUpdateSecurity.IsLowerHexSha256(preparation.NewSha256)
            || !LauncherUpdateSecurity.IsLowerHexSha256(preparation.PayloadSha256))
        {
            throw new PatchSecurityException("Launcher güncelleme hazırlık özeti geçersiz.");
        }
        // The size must be from 1 byte to MaximumAllowedExecutableBytes, which is 256 MiB.
        if (preparation.ExecutableSize < 1
            || preparation.ExecutableSize > LauncherUpdateOptions.MaximumAllowedExecutableBytes)
        {
            throw new PatchSecurityException("Launcher güncelleme hazırlık boyutu geçersiz.");
        }
        // With equal hashes ApplyAsync would always take the already-current branch and could
        // never tell an unswapped target from a swapped one.
        if (preparation.CurrentSha256.Equals(preparation.NewSha256, StringComparison.Ordinal))
        {
            throw new PatchSecurityException("Launcher güncelleme hazırlığı aynı eski ve yeni özeti içeremez.");
        }

        const string executableName = LauncherUpdateOptions.RequiredLauncherExecutableName;
        string expectedTarget = Path.Combine(installRoot, executableName);
        // This relies on PayloadSha256 having passed IsLowerHexSha256 above; a string shorter than
        // 16 characters would throw ArgumentOutOfRangeException on this slice.
        string reservation = preparation.ReleaseSequence + "-" + preparation.PayloadSha256[..16];
        string stagingDirectory = Path.Combine(workspace, "launcher-update", "staging", reservation);
        string backupDirectory = Path.Combine(workspace, "launcher-update", "backup", reservation);
        string expectedStaged = Path.Combine(stagingDirectory, executableName);
        string expectedBackup = Path.Combine(backupDirectory, executableName + ".bak");

        // Both sides go through GetFullPath and are compared without regard to case, so relative
        // segments or different letter casing still match the expected location.
        if (!Path.GetFullPath(preparation.TargetExecutablePath)
            .Equals(Path.GetFullPath(expectedTarget), StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchSecurityException("Launcher güncelleme hedef yolu geçersiz.");
        }
        if (!Path.GetFullPath(preparation.StagedExecutablePath)
            .Equals(Path.GetFullPath(expectedStaged), StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchSecurityException("Launcher güncelleme staging yolu geçersiz.");
        }
        if (!Path.GetFullPath(preparation.BackupExecutablePath)
            .Equals(Path.GetFullPath(expectedBackup), StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchSecurityException("Launcher güncelleme backup yolu geçersiz.");
        }
        if (!Path.GetFullPath(preparation.StatePath)
            .Equals(Path.GetFullPath(expectedStatePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchSecurityException("Launcher güncelleme durum yolu geçersiz.");
        }

        // These containment checks follow the exact-path comparisons as a second barrier.
        LauncherUpdateSecurity.EnsurePathUnderRoot(installRoot, preparation.TargetExecutablePath, true);
        LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, preparation.StagedExecutablePath, true);
        LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, preparation.BackupExecutablePath, true);
        LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, preparation.StatePath, true);
    }

    /// <summary>
    /// The size is compared first, so a file of the wrong length is rejected without being hashed.
    /// </summary>
    private static async Task ValidateStagedExecutableAsync(
        LauncherUpdatePreparation preparation,
        string workspace,
        CancellationToken cancellationToken)
    {
        LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, preparation.StagedExecutablePath, true);
        if (!File.Exists(preparation.StagedExecutablePath)
            || new FileInfo(preparation.StagedExecutablePath).Length != preparation.ExecutableSize)
        {
            throw new PatchSecurityException("Staged launcher yürütülebilir dosyasının boyutu doğrulanamadı.");
        }

        string actualHash = await PatchCryptography.HashFileAsync(preparation.StagedExecutablePath, cancellationToken)
            .ConfigureAwait(false);
        if (!actualHash.Equals(preparation.NewSha256, StringComparison.Ordinal))
            throw new PatchSecurityException("Staged launcher yürütülebilir dosyasının özeti doğrulanamadı.");
    }

    /// <summary>
    /// Puts the backup back over the target when one exists, then requires the target's hash to
    /// equal CurrentSha256. A missing or mismatched target throws PatchRepairRequiredException, and
    /// the staged file is deleted only after the original is confirmed.
    /// </summary>
    private async Task RollbackAsync(
        LauncherUpdatePreparation preparation,
        string installRoot,
        string workspace,
        CancellationToken cancellationToken)
    {
        LauncherUpdateSecurity.EnsurePathUnderRoot(installRoot, preparation.TargetExecutablePath, true);
        LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, preparation.BackupExecutablePath, true);

        if (File.Exists(preparation.BackupExecutablePath))
            _platform.RestoreExecutable(preparation.BackupExecutablePath, preparation.TargetExecutablePath);

        if (!File.Exists(preparation.TargetExecutablePath))
            throw new PatchRepairRequiredException("Özgün launcher yürütülebilir dosyası geri yüklenemedi.");

        string restoredHash = await PatchCryptography.HashFileAsync(preparation.TargetExecutablePath, cancellationToken)
            .ConfigureAwait(false);
        if (!restoredHash.Equals(preparation.CurrentSha256, StringComparison.Ordinal))
        {
            throw new PatchRepairRequiredException(
                "Özgün launcher yürütülebilir dosyasının geri yüklenen özeti doğrulanamadı.");
        }

        if (File.Exists(preparation.StagedExecutablePath))
            LauncherUpdateSecurity.DeleteFileChecked(workspace, preparation.StagedExecutablePath);
    }

    /// <summary>
    /// With no stored state, any preparation is accepted. Otherwise the channel must match exactly
    /// and the sequence may not go backwards, and reusing a sequence needs the same payload hash.
    /// With stored sequence 5, a preparation with sequence 4 is rejected, 5 with the stored payload
    /// passes, 5 with another payload is rejected, and 6 passes.
    /// </summary>
    internal static void ValidateReplay(
        InstalledLauncherUpdateState? state,
        LauncherUpdatePreparation preparation)
    {
        if (state is null)
            return;
        if (!state.Channel.Equals(preparation.Channel, StringComparison.Ordinal))
        {
            throw new PatchSecurityException("Yüklü launcher güncelleme kanalı hazırlıkla eşleşmiyor.");
        }
        if (preparation.ReleaseSequence < state.ReleaseSequence)
            throw new PatchSecurityException("Daha eski launcher güncelleme hazırlığı reddedildi.");
        if (preparation.ReleaseSequence == state.ReleaseSequence
            && !preparation.PayloadSha256.Equals(state.PayloadSha256, StringComparison.Ordinal))
        {
            throw new PatchSecurityException(
                "Aynı launcher güncelleme sürüm numarası farklı hazırlıkla yeniden kullanılamaz.");
        }
    }

    /// <summary>
    /// Builds the record stored after a successful or already-current apply, tying the new
    /// executable hash to the preparation's sequence, channel and payload hash.
    /// </summary>
    private static InstalledLauncherUpdateState CreateState(LauncherUpdatePreparation preparation)
    {
        return new InstalledLauncherUpdateState
        {
            SchemaVersion = 1,
            ReleaseSequence = preparation.ReleaseSequence,
            Channel = preparation.Channel,
            PayloadSha256 = preparation.PayloadSha256,
            ExecutableSha256 = preparation.NewSha256
        };
    }

    /// <summary>
    /// The semaphore name comes from the lowercase hex SHA-256 of the upper-cased install root.
    /// Paths that differ only in letter case therefore share one gate, and any path length gives a
    /// name of fixed length. The Local\ prefix scopes the name to the current session.
    /// </summary>
    private static Semaphore CreateSingleInstanceGate(string installRoot)
    {
        string normalized = installRoot.ToUpperInvariant();
        string hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
        return new Semaphore(1, 1, @"Local\ValroTorUpdate-" + hash);
    }
}
