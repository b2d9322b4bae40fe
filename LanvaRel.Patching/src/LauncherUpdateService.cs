namespace LanvaRel.Patching;

/// <summary>
/// Reads the signed launcher manifest and, when it names another executable, stages and verifies
/// it at the path that LauncherUpdateApplier expects.
/// </summary>
public sealed class LauncherUpdateService : IDisposable
{
    private const int SchemaVersion = 1;
    private const int MaximumUriLength = 2048;

    private readonly LauncherUpdateOptions _options;
    private readonly IPatchTransport _transport;
    private readonly string _installRoot;
    private bool _disposed;

    /// <summary>
    /// The executable name must equal the required name exactly, since it is joined into the
    /// target, staged and backup paths.
    /// </summary>
    public LauncherUpdateService(LauncherUpdateOptions options, IPatchTransport transport)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        if (!string.Equals(
                options.LauncherExecutableName,
                LauncherUpdateOptions.RequiredLauncherExecutableName,
                StringComparison.Ordinal))
            throw new ArgumentException("Launcher yürütülebilir dosya adı geçersiz.", nameof(options));
        if (string.IsNullOrWhiteSpace(options.Channel) || options.Channel.Length > LauncherUpdateSecurity.MaximumChannelLength)
            throw new ArgumentException("Launcher güncelleme kanalı geçersiz.", nameof(options));
        if (options.ManifestUri is null || !options.ManifestUri.IsAbsoluteUri)
            throw new ArgumentException("Manifest adresi mutlak olmalıdır.", nameof(options));
        // The executable cap must lie between 1 and MaximumAllowedExecutableBytes; the manifest
        // cap only needs to be positive.
        if (options.MaximumManifestBytes < 1 ||
            options.MaximumExecutableBytes is < 1 or > LauncherUpdateOptions.MaximumAllowedExecutableBytes)
            throw new ArgumentOutOfRangeException(nameof(options));
        _installRoot = LauncherUpdateSecurity.NormalizeInstallRoot(options.InstallRoot);
    }

    public async Task<LauncherUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_options.IsEnabled)
            return new LauncherUpdateCheckResult(LauncherUpdateOutcome.Disabled, Release: null, Preparation: null);

        // The manifest download is capped at MaximumManifestBytes, and nothing in the envelope is
        // used until the signature check below.
        SignedPatchEnvelope envelope = LauncherUpdateManifestCodec.DeserializeEnvelope(
            await _transport.DownloadAsync(_options.ManifestUri, _options.MaximumManifestBytes, cancellationToken)
                .ConfigureAwait(false));
        byte[] payloadBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
        }
        catch (FormatException exception)
        {
            throw new PatchSecurityException("Launcher güncelleme manifest payload alanı Base64 biçiminde değil.", exception);
        }

        // Verified over the raw bytes before parsing; the same bytes identify the release.
        PatchCryptography.VerifyPayload(
            payloadBytes,
            envelope.KeyId,
            envelope.SignatureBase64,
            _options.TrustedSubjectPublicKeys);
        LauncherUpdatePayload payload = LauncherUpdateManifestCodec.DeserializePayload(payloadBytes);
        // The hash of the signed bytes, not the executable hash, names the reservation folders and
        // is passed to the applier.
        string payloadHash = PatchCryptography.HashBytes(payloadBytes);
        Uri executableUri = ValidatePayload(payload);
        var release = new LauncherUpdateReleaseInfo(
            payload.ReleaseSequence,
            payload.Channel,
            payload.VersionLabel,
            payload.PublishedAtUtc,
            payload.Size,
            payload.Sha256);

        string workspace = Path.Combine(_installRoot, ".s4patch");
        string targetPath = Path.Combine(_installRoot, _options.LauncherExecutableName);
        // The path check allows a missing file so that absence gives the clearer
        // FileNotFoundException below.
        LauncherUpdateSecurity.EnsurePathUnderRoot(_installRoot, targetPath, allowMissing: true);
        if (!File.Exists(targetPath))
            throw new FileNotFoundException("Çalışan launcher yürütülebilir dosyası bulunamadı.", targetPath);
        string currentHash = await PatchCryptography.HashFileAsync(targetPath, cancellationToken).ConfigureAwait(false);

        // The same folder names as LauncherUpdateApplier derives, so the applier accepts them.
        string reservation = payload.ReleaseSequence + "-" + payloadHash[..16];
        string launcherWorkspace = Path.Combine(workspace, "launcher-update");
        string stagedPath = Path.Combine(launcherWorkspace, "staging", reservation, _options.LauncherExecutableName);
        var stateStore = new LauncherUpdateStateStore(_installRoot);
        var preparation = new LauncherUpdatePreparation(
            _installRoot,
            stagedPath,
            targetPath,
            Path.Combine(launcherWorkspace, "backup", reservation, _options.LauncherExecutableName + ".bak"),
            stateStore.StatePath,
            currentHash,
            payload.Sha256,
            payloadHash,
            payload.Size,
            payload.ReleaseSequence,
            payload.Channel,
            payload.VersionLabel);
        // The replay check runs before the hash comparison, so its outcome applies even when no
        // update is needed.
        LauncherUpdateApplier.ValidateReplay(
            await stateStore.ReadAsync(cancellationToken).ConfigureAwait(false),
            preparation);

        // An executable that already matches ends the check here; nothing is created or
        // downloaded.
        if (currentHash.Equals(payload.Sha256, StringComparison.Ordinal))
            return new LauncherUpdateCheckResult(LauncherUpdateOutcome.NoUpdate, release, Preparation: null);

        // The applier moves the old executable into the backup folder, so both folders are made here.
        foreach (string directory in new[] { stagedPath, preparation.BackupExecutablePath }.Select(path => Path.GetDirectoryName(path)!))
        {
            LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, directory, allowMissing: true);
            Directory.CreateDirectory(directory);
            // Checked again after creation, because the first check may have run while the folder
            // did not yet exist.
            LauncherUpdateSecurity.EnsurePathUnderRoot(workspace, directory, allowMissing: true);
        }
        // A file left by an earlier, interrupted check is downloaded again rather than trusted.
        LauncherUpdateSecurity.DeleteFileChecked(workspace, stagedPath);
        // The transfer is capped at the size the signed manifest states.
        await _transport.DownloadToFileAsync(executableUri, stagedPath, payload.Size, cancellationToken)
            .ConfigureAwait(false);
        // Both size and SHA-256 must match; on a mismatch the staged file is removed, so only a
        // verified file is left for the applier.
        if (new FileInfo(stagedPath).Length != payload.Size ||
            !(await PatchCryptography.HashFileAsync(stagedPath, cancellationToken).ConfigureAwait(false))
                .Equals(payload.Sha256, StringComparison.Ordinal))
        {
            LauncherUpdateSecurity.DeleteFileChecked(workspace, stagedPath);
            throw new PatchSecurityException("İndirilen launcher yürütülebilir dosyası manifest ile eşleşmiyor.");
        }

        return new LauncherUpdateCheckResult(LauncherUpdateOutcome.UpdatePrepared, release, preparation);
    }

    /// <summary>
    /// The service owns the transport and disposes it; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _transport.Dispose();
        _disposed = true;
    }

    private Uri ValidatePayload(LauncherUpdatePayload payload)
    {
        if (payload.SchemaVersion != SchemaVersion)
            throw new PatchSecurityException("Launcher güncelleme manifest şema sürümü desteklenmiyor.");
        if (payload.ReleaseSequence <= 0)
            throw new PatchSecurityException("Launcher güncelleme sürüm sırası pozitif olmalıdır.");
        // Ordinal comparison, so channel names differing only in case are rejected.
        if (!payload.Channel.Equals(_options.Channel, StringComparison.Ordinal))
            throw new PatchSecurityException("Launcher güncelleme kanalı launcher yapılandırmasıyla eşleşmiyor.");
        if (payload.Size < 1 || payload.Size > _options.MaximumExecutableBytes)
            throw new PatchSecurityException("Launcher güncelleme boyutu sınır dışında.");
        if (!LauncherUpdateSecurity.IsLowerHexSha256(payload.Sha256))
            throw new PatchSecurityException("Launcher güncelleme SHA-256 değeri 64 karakter küçük harf onaltılık olmalıdır.");
        // Only a zero offset is accepted; "+03:00" fails even for the same instant.
        if (payload.PublishedAtUtc.Offset != TimeSpan.Zero)
            throw new PatchSecurityException("Launcher güncelleme yayın zamanı UTC olmalıdır.");
        if (string.IsNullOrWhiteSpace(payload.VersionLabel) ||
            payload.VersionLabel.Length > LauncherUpdateSecurity.MaximumVersionLabelLength)
            throw new PatchSecurityException("Launcher güncelleme sürüm etiketi geçersiz.");
        if (string.IsNullOrWhiteSpace(payload.Uri) || payload.Uri.Length > MaximumUriLength)
            throw new PatchSecurityException("Launcher güncelleme dosya adresi geçersiz.");
        return new Uri(_options.ManifestUri, payload.Uri);
    }
}
