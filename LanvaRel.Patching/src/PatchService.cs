/*
 * Downloads a signed release manifest, checks its signature, limits and version order against the
 * saved install state, and brings the game directory in line with the listed files through a
 * journaled two-step file swap. ExecuteAsync runs everything while holding a named semaphore keyed
 * to the game root. It refuses to start while a repair marker exists, then resolves any journal
 * left by an interrupted run, and only then fetches a new manifest. ApplyAsync downloads changed
 * files into a per-release staging folder and verifies each size and SHA-256. It then writes an
 * "applying" journal, moves originals to backups and staged files into place, marks the journal
 * "committed" and records the installed state. The journal, state file and repair marker share one
 * workspace folder, and file operations are wrapped in reparse-point checks rooted at either the
 * game root or that workspace.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanvaRel.Patching;

/// <summary>
/// İmzalı oyun yamalarını indirir, doğrular, uygular ve başarısızlık durumunda eski haline döndürür.
/// </summary>
public sealed class PatchService : IDisposable
{
    /// <summary>
    /// Payload, state file and journal must all carry exactly this value, or reading them is
    /// rejected.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Headroom of 64 MiB (67,108,864 bytes) demanded on top of the summed sizes of the changed
    /// files before anything is staged.
    /// </summary>
    private const long FreeSpaceReserveBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Journal phase markers: recovery rolls back an "applying" journal, finishes a "committed"
    /// one, and treats any other value as needing repair.
    /// </summary>
    private const string ApplyingPhase = "applying";
    private const string CommittedPhase = "committed";

    private readonly PatchOptions _options;
    private readonly IPatchTransport _transport;
    private readonly IGameProcessProbe _gameProcessProbe;
    private readonly string _gameRoot;
    /// <summary>
    /// Workspace inside the game root that holds staging and backup trees, the journal, the state
    /// file and the repair marker.
    /// </summary>
    private readonly string _workspace;
    private readonly string _statePath;
    private readonly string _journalPath;
    /// <summary>
    /// Once this marker exists, every later ExecuteAsync throws before doing any work; nothing in
    /// this class deletes it.
    /// </summary>
    private readonly string _repairPath;
    /// <summary>
    /// Set by Dispose and checked at the start of ExecuteAsync.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Patch hizmetini oluşturur.
    /// </summary>
    public PatchService(
        PatchOptions options,
        IPatchTransport transport,
        IGameProcessProbe gameProcessProbe)
    {
        // Options are rejected up front if the game root is blank, the channel is blank or longer
        // than 64 characters, the manifest URI is relative, or no trusted key is configured.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _options.Limits.Validate();
        if (string.IsNullOrWhiteSpace(options.GameRoot)) throw new ArgumentException("Oyun dizini boş olamaz.", nameof(options));
        if (string.IsNullOrWhiteSpace(options.Channel) || options.Channel.Length > 64)
            throw new ArgumentException("Patch kanalı geçersiz.", nameof(options));
        if (options.ManifestUri is null || !options.ManifestUri.IsAbsoluteUri)
            throw new ArgumentException("Manifest adresi mutlak olmalıdır.", nameof(options));
        if (options.TrustedSubjectPublicKeys.Count == 0)
            throw new ArgumentException("En az bir güvenilir manifest anahtarı gerekir.", nameof(options));

        // Normalised once so that every later prefix and root comparison uses the same form; for
        // example, a root given with a trailing separator is stored without it.
        _gameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.GameRoot));
        _workspace = Path.Combine(_gameRoot, ".s4patch");
        _statePath = Path.Combine(_workspace, "installed-state.json");
        _journalPath = Path.Combine(_workspace, "journal.json");
        _repairPath = Path.Combine(_workspace, "needs-repair");
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _gameProcessProbe = gameProcessProbe ?? throw new ArgumentNullException(nameof(gameProcessProbe));
    }

    /// <summary>
    /// Patch gerekliyse indirir ve uygular; bir sorunda değişiklikleri geri alır.
    /// </summary>
    public async Task<PatchOutcome> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Convenience overload with no progress reporting that returns only the outcome and drops
        // the release details.
        var result = await ExecuteAsync(progress: null, cancellationToken);
        return result.Outcome;
    }

    /// <summary>
    /// Patch durumunu raporlayarak indirir ve uygular; bir sorunda değişiklikleri geri alır.
    /// </summary>
    public async Task<PatchExecutionResult> ExecuteAsync(
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // A Checking report with zero counts is sent before any filesystem work, so a listener
        // sees the run start even if it then fails.
        ReportProgress(progress, PatchStage.Checking, release: null, currentFile: null, 0, 0, 0, 0);

        if (!Directory.Exists(_gameRoot))
            throw new DirectoryNotFoundException("Oyun dizini bulunamadı.");
        // The game root itself is checked for reparse points before the lock is taken or the
        // workspace is created.
        PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, _gameRoot, allowMissing: true);

        using var singleInstance = CreateSingleInstanceGate();
        var hasGate = false;
        try
        {
            // A zero timeout makes this a try-lock, so a second launcher on the same root fails at
            // once instead of waiting; hasGate ensures the finally block releases only a slot that
            // was actually taken.
            hasGate = singleInstance.WaitOne(0);
            if (!hasGate)
                throw new InvalidOperationException("Başka bir launcher patch işlemi yürütüyor.");

            // The game must be stopped before the workspace is touched, because recovery and apply
            // both move files under the game root.
            _gameProcessProbe.EnsureGameIsNotRunning();
            EnsureWorkspace();
            if (File.Exists(_repairPath))
                throw new PatchRepairRequiredException("Önceki patch işlemi otomatik onarılamadı. Oyun dosyaları doğrulanmadan başlatma engellendi.");

            // Recovery runs before the enabled check, so an interrupted run is resolved even when
            // patching is switched off; the Recovered outcome is reported only on that disabled
            // path.
            var recovered = await RecoverIfNeededAsync(cancellationToken);
            if (!_options.IsEnabled)
                return Complete(progress, recovered ? PatchOutcome.Recovered : PatchOutcome.Disabled, release: null);

            var downloadedEnvelope = DeserializeEnvelope(
                await _transport.DownloadAsync(
                    _options.ManifestUri,
                    _options.Limits.MaximumManifestBytes,
                    cancellationToken));
            var payloadBytes = DecodePayload(downloadedEnvelope.PayloadBase64);
            // The signature is checked over the raw payload bytes before they are parsed, so the
            // JSON that gets deserialized is exactly the signed content.
            PatchCryptography.VerifyPayload(
                payloadBytes,
                downloadedEnvelope.KeyId,
                downloadedEnvelope.SignatureBase64,
                _options.TrustedSubjectPublicKeys);
            var payload = DeserializePayload(payloadBytes);
            // The hash of the signed bytes identifies this release: it names the transaction
            // folders, goes into the journal and state, and is compared with the installed state
            // below.
            var payloadHash = PatchCryptography.HashBytes(payloadBytes);
            var release = ValidatePayload(payload);
            ReportProgress(
                progress,
                PatchStage.Preparing,
                release,
                currentFile: null,
                completedFiles: 0,
                totalFiles: release.FileCount,
                downloadedBytes: 0,
                totalBytes: release.TotalBytes);

            // A missing state file yields null and skips these checks. An existing one pins the
            // channel and forbids going back: for example, with state at sequence 5, a manifest at
            // sequence 4 is refused, and one at sequence 5 is refused unless its payload hash
            // matches.
            var state = await ReadStateAsync(cancellationToken);
            if (state is not null)
            {
                if (!state.Channel.Equals(_options.Channel, StringComparison.Ordinal))
                    throw new PatchSecurityException("Yüklü patch kanalı launcher yapılandırmasıyla eşleşmiyor.");
                if (payload.ReleaseSequence < state.ReleaseSequence)
                    throw new PatchSecurityException("Daha eski patch sürümü reddedildi.");
                if (payload.ReleaseSequence == state.ReleaseSequence &&
                    !payloadHash.Equals(state.PayloadSha256, StringComparison.Ordinal))
                    throw new PatchSecurityException("Aynı sürüm numarası farklı içerikle yeniden kullanılamaz.");
            }

            var changedFiles = await FindChangedFilesAsync(payload.Files, cancellationToken);
            // NoUpdate needs an existing state at the same sequence. With no state file,
            // ApplyAsync still runs even if every file matches, which commits an empty journal and
            // writes the state file.
            if (state is not null && payload.ReleaseSequence == state.ReleaseSequence && changedFiles.Count == 0)
                return Complete(progress, PatchOutcome.NoUpdate, release);

            await ApplyAsync(payload, release, payloadHash, changedFiles, progress, cancellationToken);
            return Complete(progress, PatchOutcome.Updated, release);
        }
        finally
        {
            if (hasGate) singleInstance.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposes the transport handed to the constructor, so the service owns it; a second call
        // does nothing.
        if (_disposed) return;
        _transport.Dispose();
        _disposed = true;
    }

    private async Task ApplyAsync(
        PatchPayload payload,
        PatchReleaseInfo release,
        string payloadHash,
        List<ChangedFile> changedFiles,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Free space is checked before any staging or backup folder is created.
        EnsureFreeSpace(changedFiles);
        // The transaction folder name is the release sequence plus the first 16 hex characters of
        // the payload hash; for example, sequence 7 gives "7-" followed by those 16 characters.
        var transactionName = $"{payload.ReleaseSequence}-{payloadHash[..16]}";
        var stagingRoot = Path.Combine(_workspace, "staging", transactionName);
        var backupRoot = Path.Combine(_workspace, "backup", transactionName);
        CreateSafeDirectory(stagingRoot);
        CreateSafeDirectory(backupRoot);

        // Files that are already up to date count as done from the start. For example, a release
        // of 10 files and 1,000 bytes with 3 changed files totalling 300 bytes starts progress at
        // 7 files and 700 bytes.
        var downloadedBytes = release.TotalBytes - changedFiles.Sum(file => file.ManifestEntry.Size);
        var completedFiles = release.FileCount - changedFiles.Count;
        foreach (var changedFile in changedFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stagedPath = Path.Combine(stagingRoot, changedFile.RelativePath);
            CreateSafeDirectory(Path.GetDirectoryName(stagedPath)!);
            PatchPathPolicy.EnsureNoReparsePoints(_workspace, stagedPath, allowMissing: true);
            // A staged file left by an earlier attempt at the same transaction is deleted, so
            // every download starts from an empty file.
            DeleteFileChecked(_workspace, stagedPath);
            // Relative entry addresses are resolved against the manifest address.
            var uri = new Uri(_options.ManifestUri, changedFile.ManifestEntry.Uri);
            ReportProgress(
                progress,
                PatchStage.Downloading,
                release,
                changedFile.RelativePath,
                completedFiles,
                release.FileCount,
                downloadedBytes,
                release.TotalBytes);
            // This per-iteration copy freezes the byte count at the start of this file; capturing
            // downloadedBytes directly would let the callback see the running total that is
            // updated after the download.
            var fileStartBytes = downloadedBytes;
            var fileProgress = new CallbackProgress(bytes =>
            {
                // Transport-reported bytes are clamped to the manifest size, so progress never
                // runs past this file's share; for example, 520 reported bytes on a 500-byte file
                // count as 500.
                var boundedBytes = Math.Min(bytes, changedFile.ManifestEntry.Size);
                ReportProgress(
                    progress,
                    PatchStage.Downloading,
                    release,
                    changedFile.RelativePath,
                    completedFiles,
                    release.FileCount,
                    checked(fileStartBytes + boundedBytes),
                    release.TotalBytes);
            });
            await _transport.DownloadToFileAsync(
                uri,
                stagedPath,
                changedFile.ManifestEntry.Size,
                fileProgress,
                cancellationToken);

            // Size and hash are both verified before the journal exists. On a mismatch, the staged
            // file is deleted and the run aborts with no game file touched, so nothing needs to be
            // rolled back.
            var actualSize = new FileInfo(stagedPath).Length;
            if (actualSize != changedFile.ManifestEntry.Size)
            {
                DeleteFileChecked(_workspace, stagedPath);
                throw new PatchSecurityException(
                    changedFile.RelativePath + " dosyasının boyutu manifest ile eşleşmiyor.");
            }
            var actualHash = await PatchCryptography.HashFileAsync(stagedPath, cancellationToken);
            if (!actualHash.Equals(changedFile.ManifestEntry.Sha256, StringComparison.Ordinal))
            {
                DeleteFileChecked(_workspace, stagedPath);
                throw new PatchSecurityException(
                    changedFile.RelativePath + " dosyasının SHA-256 özeti manifest ile eşleşmiyor.");
            }
            downloadedBytes = checked(downloadedBytes + changedFile.ManifestEntry.Size);
            completedFiles++;
            ReportProgress(
                progress,
                PatchStage.Downloading,
                release,
                changedFile.RelativePath,
                completedFiles,
                release.FileCount,
                downloadedBytes,
                release.TotalBytes);
        }
        ReportProgress(
            progress,
            PatchStage.Applying,
            release,
            currentFile: null,
            completedFiles: release.FileCount,
            totalFiles: release.FileCount,
            release.TotalBytes,
            release.TotalBytes);

        // Staged and backup locations are stored relative to the workspace, so recovery can
        // re-validate them through CombineWorkspacePath instead of trusting absolute paths read
        // from disk.
        var entries = changedFiles.Select(file => new JournalEntry
        {
            RelativePath = file.RelativePath,
            StagedRelativePath = Path.GetRelativePath(_workspace, Path.Combine(stagingRoot, file.RelativePath)),
            BackupRelativePath = Path.GetRelativePath(_workspace, Path.Combine(backupRoot, file.RelativePath)),
            TargetExisted = file.TargetExisted,
            OriginalSha256 = file.OriginalSha256,
            NewSha256 = file.ManifestEntry.Sha256
        }).ToArray();

        var journal = new PatchJournal
        {
            SchemaVersion = SchemaVersion,
            Phase = ApplyingPhase,
            ReleaseSequence = payload.ReleaseSequence,
            Channel = payload.Channel,
            PayloadSha256 = payloadHash,
            Entries = entries
        };
        // The journal is persisted before the first move. If the run throws or stops at any point
        // after this, the "applying" journal is left behind, and the next ExecuteAsync rolls it
        // back.
        await WriteJournalAsync(journal, cancellationToken);

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Paths are rebuilt from the journal entry rather than from the download loop, so
            // apply and rollback resolve files the same way.
            var targetPath = PatchPathPolicy.CombineUnderRoot(_gameRoot, entry.RelativePath);
            var stagedPath = CombineWorkspacePath(entry.StagedRelativePath);
            var backupPath = CombineWorkspacePath(entry.BackupRelativePath);
            PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, targetPath, allowMissing: true);
            PatchPathPolicy.EnsureNoReparsePoints(_workspace, stagedPath, allowMissing: true);
            PatchPathPolicy.EnsureNoReparsePoints(_workspace, backupPath, allowMissing: true);
            CreateSafeDirectory(Path.GetDirectoryName(targetPath)!);
            CreateSafeDirectory(Path.GetDirectoryName(backupPath)!);

            // The existing file is moved aside before the new one arrives. Because overwrite is
            // false, an already occupied backup path makes the move throw, which leaves the
            // journal in the applying phase for rollback.
            if (entry.TargetExisted)
                MoveFileChecked(_gameRoot, targetPath, _workspace, backupPath, overwrite: false);

            // The target was just moved away or never existed, so overwrite is false; anything
            // that appears there in between makes this move fail rather than be replaced.
            MoveFileChecked(_workspace, stagedPath, _gameRoot, targetPath, overwrite: false);
        }

        // The committed phase is written before the state file. A crash between these two writes
        // is finished by recovery, which sees "committed" and re-runs
        // CompleteCommittedJournalAsync.
        journal.Phase = CommittedPhase;
        await WriteJournalAsync(journal, cancellationToken);

        await WriteStateAsync(
            new InstalledPatchState
            {
                SchemaVersion = SchemaVersion,
                ReleaseSequence = payload.ReleaseSequence,
                Channel = payload.Channel,
                PayloadSha256 = payloadHash
            },
            cancellationToken);

        // Re-verifies every installed hash, writes the state again and removes staging, backup and
        // journal files.
        await CompleteCommittedJournalAsync(journal, cancellationToken);
    }

    /// <summary>
    /// Returns false when no journal exists and true after a journal has been rolled back or
    /// completed. Any failure other than cancellation writes the repair marker, so the next launch
    /// is blocked instead of patching over unknown file contents. A cancellation propagates with
    /// the journal still in place, to be retried on the next run.
    /// </summary>
    private async Task<bool> RecoverIfNeededAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_journalPath))
            return false;

        try
        {
            var journalBytes = await File.ReadAllBytesAsync(_journalPath, cancellationToken);
            // Duplicate JSON properties are rejected before deserializing, so a journal cannot
            // carry two conflicting values for one field.
            StrictJsonValidator.RejectDuplicateProperties(journalBytes);
            var journal = JsonSerializer.Deserialize(journalBytes, PatchJsonContext.Default.PatchJournal)
                          ?? throw new PatchRepairRequiredException("Patch günlüğü boş.");
            ValidateJournal(journal);

            if (journal.Phase == ApplyingPhase)
            {
                await RollbackJournalAsync(journal, cancellationToken);
            }
            else if (journal.Phase == CommittedPhase)
            {
                await CompleteCommittedJournalAsync(journal, cancellationToken);
            }
            else
            {
                throw new PatchRepairRequiredException("Patch günlüğü bilinmeyen bir aşamada.");
            }

            return true;
        }
        catch (PatchRepairRequiredException)
        {
            await MarkRepairRequiredAsync(cancellationToken);
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await MarkRepairRequiredAsync(cancellationToken);
            // Non-repair failures such as IO errors are wrapped, so callers see a single exception
            // type whenever recovery leaves the repair marker.
            throw new PatchRepairRequiredException(
                "Patch kurtarma işlemi güvenli biçimde tamamlanamadı.",
                exception);
        }
    }

    /// <summary>
    /// Undoes an "applying" journal from any crash point. A target holding the new hash is deleted,
    /// and a backup is moved back unless the target already holds the original. Finally each entry
    /// must end as its original file, or absent if it was newly added; any other content throws a
    /// repair exception.
    /// </summary>
    private async Task RollbackJournalAsync(PatchJournal journal, CancellationToken cancellationToken)
    {
        // Entries are handled in reverse of the apply order, so the most recently swapped file is
        // undone first.
        foreach (var entry in journal.Entries.Reverse())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var targetPath = PatchPathPolicy.CombineUnderRoot(_gameRoot, entry.RelativePath);
            var backupPath = CombineWorkspacePath(entry.BackupRelativePath);
            PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, targetPath, allowMissing: true);
            PatchPathPolicy.EnsureNoReparsePoints(_workspace, backupPath, allowMissing: true);

            if (File.Exists(targetPath))
            {
                var currentHash = await PatchCryptography.HashFileAsync(targetPath, cancellationToken);
                if (!currentHash.Equals(entry.NewSha256, StringComparison.Ordinal))
                {
                    // Content that is neither the new nor the original hash, or any content at a
                    // path that did not exist before the patch, is unknown and stops recovery.
                    if (!entry.TargetExisted ||
                        !currentHash.Equals(entry.OriginalSha256, StringComparison.Ordinal))
                    {
                        throw new PatchRepairRequiredException(
                            entry.RelativePath + " kurtarma sırasında beklenmeyen içerik taşıyor.");
                    }
                }
                else
                {
                    // The target carries the new hash, so it is the patched file and can be
                    // removed before the backup returns.
                    DeleteFileChecked(_gameRoot, targetPath);
                }
            }

            if (File.Exists(backupPath))
            {
                // A target still present here holds the original content, meaning the crash came
                // before the original was moved aside; the backup is then redundant and is deleted
                // only after that hash is confirmed.
                if (File.Exists(targetPath))
                {
                    var currentHash = await PatchCryptography.HashFileAsync(targetPath, cancellationToken);
                    if (!currentHash.Equals(entry.OriginalSha256, StringComparison.Ordinal))
                        throw new PatchRepairRequiredException(entry.RelativePath + " yedeği güvenle geri yüklenemedi.");
                    DeleteFileChecked(_workspace, backupPath);
                }
                else
                {
                    CreateSafeDirectory(Path.GetDirectoryName(targetPath)!);
                    // The usual case: the patched file was removed above, so the original moves
                    // back with overwrite off.
                    MoveFileChecked(_workspace, backupPath, _gameRoot, targetPath, overwrite: false);
                }
            }

            // Final check per entry. For example, an entry added by the patch must leave no target
            // at all, while a replaced entry must end with its original hash.
            if (entry.TargetExisted)
            {
                if (!File.Exists(targetPath))
                    throw new PatchRepairRequiredException(entry.RelativePath + " özgün dosyası kurtarılamadı.");
                var currentHash = await PatchCryptography.HashFileAsync(targetPath, cancellationToken);
                if (!currentHash.Equals(entry.OriginalSha256, StringComparison.Ordinal))
                    throw new PatchRepairRequiredException(entry.RelativePath + " özgün özeti doğrulanamadı.");
            }
            else if (File.Exists(targetPath))
            {
                throw new PatchRepairRequiredException(entry.RelativePath + " yeni dosyası geri alınamadı.");
            }
        }

        // Staging and backup files are removed only after every entry is verified, and the journal
        // is deleted last; any earlier failure leaves the journal for the repair path.
        CleanupJournalFiles(journal);
        DeleteFileChecked(_workspace, _journalPath);
    }

    /// <summary>
    /// Shared by the end of ApplyAsync and by recovery of a committed journal. It confirms every
    /// target holds its new hash, then writes the state from the journal and removes the
    /// transaction files and the journal.
    /// </summary>
    private async Task CompleteCommittedJournalAsync(
        PatchJournal journal,
        CancellationToken cancellationToken)
    {
        foreach (var entry in journal.Entries)
        {
            var targetPath = PatchPathPolicy.CombineUnderRoot(_gameRoot, entry.RelativePath);
            PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, targetPath, allowMissing: true);
            if (!File.Exists(targetPath))
                throw new PatchRepairRequiredException(entry.RelativePath + " tamamlanmış patch içinde bulunamadı.");
            var currentHash = await PatchCryptography.HashFileAsync(targetPath, cancellationToken);
            if (!currentHash.Equals(entry.NewSha256, StringComparison.Ordinal))
                throw new PatchRepairRequiredException(entry.RelativePath + " tamamlanmış patch özetiyle eşleşmiyor.");
        }

        await WriteStateAsync(
            new InstalledPatchState
            {
                SchemaVersion = SchemaVersion,
                ReleaseSequence = journal.ReleaseSequence,
                Channel = journal.Channel,
                PayloadSha256 = journal.PayloadSha256
            },
            cancellationToken);

        CleanupJournalFiles(journal);
        DeleteFileChecked(_workspace, _journalPath);
    }

    /// <summary>
    /// Deletes each entry's staged and backup file; DeleteFileChecked returns quietly for files
    /// already gone, so a repeated cleanup does not fail.
    /// </summary>
    private void CleanupJournalFiles(PatchJournal journal)
    {
        foreach (var entry in journal.Entries)
        {
            DeleteKnownFile(CombineWorkspacePath(entry.StagedRelativePath));
            DeleteKnownFile(CombineWorkspacePath(entry.BackupRelativePath));
        }
    }

    private void DeleteKnownFile(string path)
    {
        DeleteFileChecked(_workspace, path);
    }

    /// <summary>
    /// A missing target is marked as new with no original hash. A present target whose hash differs
    /// is recorded with its current hash, which rollback later treats as the original. Matching
    /// files are skipped, and files on disk that the manifest does not list are never touched.
    /// </summary>
    private async Task<List<ChangedFile>> FindChangedFilesAsync(
        PatchFileEntry[] files,
        CancellationToken cancellationToken)
    {
        var changed = new List<ChangedFile>();
        foreach (var entry in files)
        {
            // The validated path, not the raw manifest string, is carried into ChangedFile, so
            // staging, journal and target paths all derive from the same checked value.
            var relativePath = PatchPathPolicy.ValidateRelativePath(entry.Path);
            var targetPath = PatchPathPolicy.CombineUnderRoot(_gameRoot, relativePath);
            PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, targetPath, allowMissing: true);
            if (!File.Exists(targetPath))
            {
                changed.Add(new ChangedFile(entry, relativePath, false, null));
                continue;
            }
            var targetHash = await PatchCryptography.HashFileAsync(targetPath, cancellationToken);
            if (!targetHash.Equals(entry.Sha256, StringComparison.Ordinal))
                changed.Add(new ChangedFile(entry, relativePath, true, targetHash));
        }

        return changed;
    }

    /// <summary>
    /// Checks the schema, a positive sequence, the channel, the file count and each entry. It
    /// returns release metadata whose total bytes and file count drive progress reporting and the
    /// counter start in ApplyAsync.
    /// </summary>
    private PatchReleaseInfo ValidatePayload(PatchPayload payload)
    {
        if (payload.SchemaVersion != SchemaVersion)
            throw new PatchSecurityException("Manifest şema sürümü desteklenmiyor.");
        if (payload.ReleaseSequence <= 0)
            throw new PatchSecurityException("Manifest sürüm sırası pozitif olmalıdır.");
        if (!payload.Channel.Equals(_options.Channel, StringComparison.Ordinal))
            throw new PatchSecurityException("Manifest patch kanalı launcher yapılandırmasıyla eşleşmiyor.");
        if (payload.Files.Length > _options.Limits.MaximumFileCount)
            throw new PatchSecurityException("Manifest izin verilen dosya sayısını aşıyor.");

        // Paths are compared case-insensitively, so two entries such as "Data/a.pak" and
        // "data/A.pak" are rejected as duplicates.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var file in payload.Files)
        {
            if (file is null)
                throw new PatchSecurityException("Manifest null dosya kaydı içeriyor.");
            var relativePath = PatchPathPolicy.ValidateRelativePath(file.Path);
            if (!seenPaths.Add(relativePath))
                throw new PatchSecurityException("Manifest büyük/küçük harf duyarsız yinelenen dosya yolu içeriyor.");
            if (file.Size < 0 || file.Size > _options.Limits.MaximumFileBytes)
                throw new PatchSecurityException("Manifest dosya boyutu sınır dışında.");
            // The running total is checked after each file, so an oversized release fails as soon
            // as the limit is crossed, and checked arithmetic turns a long overflow into an
            // exception.
            totalBytes = checked(totalBytes + file.Size);
            if (totalBytes > _options.Limits.MaximumReleaseBytes)
                throw new PatchSecurityException("Manifest toplam patch boyutu sınırını aşıyor.");
            if (!IsLowerHexSha256(file.Sha256))
                throw new PatchSecurityException("Manifest SHA-256 değeri 64 karakter küçük harf onaltılık olmalıdır.");
            if (string.IsNullOrWhiteSpace(file.Uri) || file.Uri.Length > 2048)
                throw new PatchSecurityException("Manifest dosya adresi geçersiz.");
            // Each entry address must resolve to an absolute URI against the manifest address, the
            // same resolution ApplyAsync uses when downloading.
            var uri = new Uri(_options.ManifestUri, file.Uri);
            if (!uri.IsAbsoluteUri)
                throw new PatchSecurityException("Manifest dosya adresi çözümlenemedi.");
        }

        // A blank label falls back to a generated one; for example, sequence 12 gives "Playtest
        // 12".
        var versionLabel = ResolveMetadataText(
            payload.VersionLabel,
            $"Playtest {payload.ReleaseSequence}",
            maximumLength: 64,
            fieldName: "sürüm etiketi");
        var title = ResolveMetadataText(
            payload.Title,
            "LanvaRel Güncellemesi",
            maximumLength: 160,
            fieldName: "başlık");
        // A publish time carrying any non-zero offset is rejected; a missing time is allowed.
        if (payload.PublishedAtUtc is { } publishedAt && publishedAt.Offset != TimeSpan.Zero)
            throw new PatchSecurityException("Manifest yayın zamanı UTC olmalıdır.");
        var notes = ValidateNotes(payload.Notes);

        return new PatchReleaseInfo(
            payload.ReleaseSequence,
            payload.Channel,
            versionLabel,
            title,
            payload.PublishedAtUtc,
            Array.AsReadOnly(notes),
            totalBytes,
            payload.Files.Length);
    }

    private static string ResolveMetadataText(
        string? value,
        string fallback,
        int maximumLength,
        string fieldName)
    {
        // Null, empty and whitespace-only values all take the fallback, and the length limit
        // applies only to supplied text.
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        if (value.Length > maximumLength)
            throw new PatchSecurityException($"Manifest {fieldName} izin verilen uzunluğu aşıyor.");
        return value;
    }

    /// <summary>
    /// Missing notes become an empty array. Otherwise there may be at most 20 notes, each non-blank
    /// and at most 500 characters, and a copy is returned so the read-only wrapper does not share
    /// the payload's array.
    /// </summary>
    private static string[] ValidateNotes(string[]? notes)
    {
        if (notes is null)
            return [];
        if (notes.Length > 20)
            throw new PatchSecurityException("Manifest not sayısı sınırı aşıyor.");
        foreach (var note in notes)
        {
            if (string.IsNullOrWhiteSpace(note) || note.Length > 500)
                throw new PatchSecurityException("Manifest notu geçersiz.");
        }

        return notes.ToArray();
    }

    /// <summary>
    /// Reports a final Completed stage with done counts equal to the totals, using zeros when there
    /// is no release, and pairs the outcome with the release info.
    /// </summary>
    private static PatchExecutionResult Complete(
        IProgress<PatchProgress>? progress,
        PatchOutcome outcome,
        PatchReleaseInfo? release)
    {
        ReportProgress(
            progress,
            PatchStage.Completed,
            release,
            currentFile: null,
            release?.FileCount ?? 0,
            release?.FileCount ?? 0,
            release?.TotalBytes ?? 0,
            release?.TotalBytes ?? 0);
        return new PatchExecutionResult(outcome, release);
    }

    private static void ReportProgress(
        IProgress<PatchProgress>? progress,
        PatchStage stage,
        PatchReleaseInfo? release,
        string? currentFile,
        int completedFiles,
        int totalFiles,
        long downloadedBytes,
        long totalBytes)
    {
        progress?.Report(new PatchProgress(
            stage,
            release,
            currentFile,
            completedFiles,
            totalFiles,
            downloadedBytes,
            totalBytes));
    }

    /// <summary>
    /// True only for exactly 64 characters from 0-9 and a-f; uppercase hex, as Convert.ToHexString
    /// produces, is rejected unless lowered first.
    /// </summary>
    internal static bool IsLowerHexSha256(string? value)
    {
        return value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static SignedPatchEnvelope DeserializeEnvelope(byte[] bytes)
    {
        try
        {
            // Duplicate properties are rejected before deserializing the envelope, and JSON errors
            // are rethrown as security exceptions with the parser message attached.
            StrictJsonValidator.RejectDuplicateProperties(bytes);
            var envelope = JsonSerializer.Deserialize(bytes, PatchJsonContext.Default.SignedPatchEnvelope)
                           ?? throw new PatchSecurityException("Manifest zarfı boş.");
            if (string.IsNullOrWhiteSpace(envelope.PayloadBase64) ||
                string.IsNullOrWhiteSpace(envelope.KeyId) ||
                envelope.KeyId.Length > 128 ||
                string.IsNullOrWhiteSpace(envelope.SignatureBase64))
                throw new PatchSecurityException("Manifest zarfı zorunlu alanları içermiyor.");
            return envelope;
        }
        catch (JsonException exception)
        {
            throw new PatchSecurityException("Manifest zarfı geçerli strict JSON değil: " + exception.Message);
        }
    }

    private byte[] DecodePayload(string payloadBase64)
    {
        // Base64 needs 4 characters per 3 bytes, so a string over twice the byte limit cannot fit
        // and is refused before decoding. For example, a 1,000,000-byte limit allows 1,333,336
        // characters and cuts off at 2,000,000. The decoded length is then checked exactly.
        if (payloadBase64.Length > _options.Limits.MaximumManifestBytes * 2)
            throw new PatchSecurityException("Manifest payload alanı boyut sınırını aşıyor.");
        try
        {
            var bytes = Convert.FromBase64String(payloadBase64);
            if (bytes.Length > _options.Limits.MaximumManifestBytes)
                throw new PatchSecurityException("Manifest payload alanı boyut sınırını aşıyor.");
            return bytes;
        }
        catch (FormatException exception)
        {
            throw new PatchSecurityException("Manifest payload alanı Base64 biçiminde değil: " + exception.Message);
        }
    }

    private static PatchPayload DeserializePayload(byte[] bytes)
    {
        try
        {
            StrictJsonValidator.RejectDuplicateProperties(bytes);
            var payload = JsonSerializer.Deserialize(bytes, PatchJsonContext.Default.PatchPayload)
                          ?? throw new PatchSecurityException("Manifest payload alanı boş.");
            // Channel and Files are the only fields checked for null here; ValidatePayload
            // dereferences both.
            if (payload.Channel is null || payload.Files is null)
                throw new PatchSecurityException("Manifest payload zorunlu alanları içermiyor.");
            return payload;
        }
        catch (JsonException exception)
        {
            throw new PatchSecurityException("Manifest payload geçerli strict JSON değil: " + exception.Message);
        }
    }

    /// <summary>
    /// A missing file means no prior install and returns null. A malformed or invalid file throws a
    /// repair exception instead of being treated as absent, so the version-order checks cannot be
    /// skipped by damaging it.
    /// </summary>
    private async Task<InstalledPatchState?> ReadStateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_statePath))
            return null;
        try
        {
            var stateBytes = await File.ReadAllBytesAsync(_statePath, cancellationToken);
            StrictJsonValidator.RejectDuplicateProperties(stateBytes);
            var state = JsonSerializer.Deserialize(stateBytes, PatchJsonContext.Default.InstalledPatchState)
                        ?? throw new PatchRepairRequiredException("Yüklü patch durum dosyası boş.");
            // The state must carry the current schema, a positive sequence, a non-blank channel
            // and a 64-character lowercase hex hash.
            if (state.SchemaVersion != SchemaVersion ||
                state.ReleaseSequence <= 0 ||
                string.IsNullOrWhiteSpace(state.Channel) ||
                !IsLowerHexSha256(state.PayloadSha256))
                throw new PatchRepairRequiredException("Yüklü patch durum dosyası geçersiz.");
            return state;
        }
        catch (JsonException exception)
        {
            throw new PatchRepairRequiredException(
                "Yüklü patch durum dosyası strict JSON doğrulamasından geçemedi.",
                exception);
        }
    }

    /// <summary>
    /// Re-checks the journal read from disk before recovery acts on it. The header fields and every
    /// entry path, hash and staged or backup location must pass, and staged and backup paths must
    /// sit under the "staging" and "backup" subfolders.
    /// </summary>
    private static void ValidateJournal(PatchJournal journal)
    {
        if (journal.SchemaVersion != SchemaVersion ||
            journal.ReleaseSequence <= 0 ||
            string.IsNullOrWhiteSpace(journal.Channel) ||
            !IsLowerHexSha256(journal.PayloadSha256) ||
            journal.Entries is null)
            throw new PatchRepairRequiredException("Patch günlüğü geçersiz.");

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in journal.Entries)
        {
            if (entry is null)
                throw new PatchRepairRequiredException("Patch günlüğü null kayıt içeriyor.");
            var relativePath = PatchPathPolicy.ValidateRelativePath(entry.RelativePath);
            // TargetExisted must agree with the presence of OriginalSha256; rollback depends on
            // that pairing when deciding whether to restore a file or require its absence.
            if (!seenPaths.Add(relativePath) ||
                !IsLowerHexSha256(entry.NewSha256) ||
                entry.TargetExisted != (entry.OriginalSha256 is not null) ||
                (entry.OriginalSha256 is not null && !IsLowerHexSha256(entry.OriginalSha256)))
                throw new PatchRepairRequiredException("Patch günlüğü güvenli biçimde doğrulanamadı.");
            PatchPathPolicy.ValidateRelativePath(entry.StagedRelativePath);
            PatchPathPolicy.ValidateRelativePath(entry.BackupRelativePath);
            var stagingStart = "staging" + Path.DirectorySeparatorChar;
            var backupStart = "backup" + Path.DirectorySeparatorChar;
            // Forward slashes are normalised before the prefix test, so "staging/7-abc/x" and its
            // backslash form are treated alike.
            if (!entry.StagedRelativePath.Replace('/', Path.DirectorySeparatorChar)
                    .StartsWith(stagingStart, StringComparison.OrdinalIgnoreCase) ||
                !entry.BackupRelativePath.Replace('/', Path.DirectorySeparatorChar)
                    .StartsWith(backupStart, StringComparison.OrdinalIgnoreCase))
                throw new PatchRepairRequiredException("Patch günlüğü çalışma alanı sınırlarıyla eşleşmiyor.");
        }
    }

    private async Task WriteJournalAsync(PatchJournal journal, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(journal, PatchJsonContext.Default.PatchJournal);
        await AtomicWriteAsync(_journalPath, bytes, cancellationToken);
    }

    private async Task WriteStateAsync(InstalledPatchState state, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, PatchJsonContext.Default.InstalledPatchState);
        await AtomicWriteAsync(_statePath, bytes, cancellationToken);
    }

    /// <summary>
    /// Writes to a sibling ".tmp" file, flushes it through to disk, then renames it over the target
    /// with overwrite on. A crash therefore leaves either the old file or the complete new one,
    /// never a partly written journal or state. FileMode.Create truncates any leftover temporary
    /// file.
    /// </summary>
    private async Task AtomicWriteAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var temporaryPath = path + ".tmp";
        PatchPathPolicy.EnsureNoReparsePoints(_workspace, path, allowMissing: true);
        PatchPathPolicy.EnsureNoReparsePoints(_workspace, temporaryPath, allowMissing: true);
        await using (var stream = new FileStream(
                   temporaryPath,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.None,
                   bufferSize: 4096,
                   FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await stream.WriteAsync(bytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            // FlushAsync only empties the stream's buffer; Flush(true) also asks the OS to push
            // the data to the disk before the rename.
            stream.Flush(flushToDisk: true);
        }
        MoveFileChecked(_workspace, temporaryPath, _workspace, path, overwrite: true);
    }

    /// <summary>
    /// The marker's content is never read; only its existence is checked in ExecuteAsync.
    /// </summary>
    private async Task MarkRepairRequiredAsync(CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes("repair-required");
        await AtomicWriteAsync(_repairPath, bytes, cancellationToken);
    }

    /// <summary>
    /// Reparse points are checked before and after the directory is created, so a link present
    /// beforehand and one that the creation step lands on are both caught.
    /// </summary>
    private void EnsureWorkspace()
    {
        PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, _workspace, allowMissing: true);
        Directory.CreateDirectory(_workspace);
        PatchPathPolicy.EnsureNoReparsePoints(_gameRoot, _workspace, allowMissing: true);
    }

    private void CreateSafeDirectory(string path)
    {
        // Paths that start with the workspace are checked against the workspace root, and all
        // others against the game root.
        var root = path.StartsWith(_workspace, StringComparison.OrdinalIgnoreCase)
            ? _workspace
            : _gameRoot;
        PatchPathPolicy.EnsureNoReparsePoints(root, path, allowMissing: true);
        Directory.CreateDirectory(path);
        PatchPathPolicy.EnsureNoReparsePoints(root, path, allowMissing: true);
    }

    /// <summary>
    /// The comparison adds a trailing separator so that a sibling folder sharing the name prefix is
    /// not accepted. For example, a combined path in ".s4patchX" fails against ".s4patch\\", while
    /// ".s4patch\\staging\\..." passes.
    /// </summary>
    private string CombineWorkspacePath(string relativePath)
    {
        var validatedRelativePath = PatchPathPolicy.ValidateRelativePath(relativePath);
        var combined = Path.GetFullPath(Path.Combine(_workspace, validatedRelativePath));
        var workspaceWithSeparator = _workspace.EndsWith(Path.DirectorySeparatorChar)
            ? _workspace
            : _workspace + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(workspaceWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new PatchSecurityException("Patch çalışma yolu çalışma alanının dışına çıkıyor.");
        return combined;
    }

    /// <summary>
    /// The requirement is the reserve plus every changed file's size, with checked addition; for
    /// example, files of 10 MiB and 5 MiB need 79 MiB free on the game root's drive.
    /// </summary>
    private void EnsureFreeSpace(IEnumerable<ChangedFile> changedFiles)
    {
        long requiredBytes = FreeSpaceReserveBytes;
        foreach (var file in changedFiles)
            requiredBytes = checked(requiredBytes + file.ManifestEntry.Size);
        var drive = new DriveInfo(Path.GetPathRoot(_gameRoot) ?? throw new IOException("Oyun diski belirlenemedi."));
        if (drive.AvailableFreeSpace < requiredBytes)
            throw new IOException("Patch için yeterli boş disk alanı yok.");
    }

    /// <summary>
    /// Both ends are checked before the move and the destination again after it, with each path
    /// checked against the root it belongs to.
    /// </summary>
    private static void MoveFileChecked(
        string sourceRoot,
        string sourcePath,
        string destinationRoot,
        string destinationPath,
        bool overwrite)
    {
        PatchPathPolicy.EnsureNoReparsePoints(sourceRoot, sourcePath, allowMissing: true);
        PatchPathPolicy.EnsureNoReparsePoints(destinationRoot, destinationPath, allowMissing: true);
        File.Move(sourcePath, destinationPath, overwrite);
        PatchPathPolicy.EnsureNoReparsePoints(destinationRoot, destinationPath, allowMissing: true);
    }

    /// <summary>
    /// The path is re-checked around the existence test and after the delete. A missing file
    /// returns after the first check, which makes repeated cleanup calls harmless.
    /// </summary>
    internal static void DeleteFileChecked(string root, string path)
    {
        PatchPathPolicy.EnsureNoReparsePoints(root, path, allowMissing: true);
        if (!File.Exists(path))
            return;
        PatchPathPolicy.EnsureNoReparsePoints(root, path, allowMissing: true);
        File.Delete(path);
        PatchPathPolicy.EnsureNoReparsePoints(root, path, allowMissing: true);
    }

    /// <summary>
    /// The name comes from the SHA-256 of the upper-cased game root, so different casings of the
    /// same folder share one lock. Semaphore is used rather than Mutex because a Mutex must be
    /// released by its owning thread, and ExecuteAsync releases this gate after awaits that may
    /// resume on another thread.
    /// </summary>
    private Semaphore CreateSingleInstanceGate()
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_gameRoot.ToUpperInvariant())))
            .ToLowerInvariant();
        // The "Local\" prefix scopes the named semaphore to the current session, and a count of
        // one admits one holder at a time.
        return new Semaphore(1, 1, $@"Local\LanvaRelPatch-{hash}");
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// One file to stage: the manifest entry, its validated relative path, whether a target was
    /// already present, and that target's hash, which is null when it did not exist.
    /// </summary>
    private sealed record ChangedFile(
        PatchFileEntry ManifestEntry,
        string RelativePath,
        bool TargetExisted,
        string? OriginalSha256);

    /// <summary>
    /// Adapts a callback to IProgress&lt;long&gt; and invokes it directly on the reporting thread,
    /// with no synchronization-context posting.
    /// </summary>
    private sealed class CallbackProgress : IProgress<long>
    {
        private readonly Action<long> _report;
        public CallbackProgress(Action<long> report) => _report = report;
        public void Report(long value) => _report(value);
    }
}
