/*
 * Holds the launcher window's display state and moves it through the launcher-update check, the
 * patch run and the game launch as the caller reports each step. Every public method writes
 * through private setters, which raise PropertyChanged only when a value changes. CanPlay is
 * computed from two flags and is announced separately by SetPlayState. A patch run is framed by
 * BeginPatch and then SetPatchSucceeded or SetPatchFailure; progress reports that arrive outside
 * that frame are dropped.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LanvaRel.Patching;

namespace ValroTor;

/// <summary>
/// What the main window shows. Play is allowed only after the patch run succeeded and not while a
/// launch is under way; Retry is offered after a failed launcher-update check or patch.
/// </summary>
internal sealed class LauncherViewModel : INotifyPropertyChanged
{
    private string _statusText = string.Empty;
    private string _detailText = string.Empty;
    private double _progressPercent;
    private bool _isProgressIndeterminate;
    private string _releaseTitle = string.Empty;
    private string _releaseVersion = string.Empty;
    /// <summary>
    /// Starts as an empty collection rather than null until the first release is shown.
    /// </summary>
    private IReadOnlyList<string> _releaseNotes = [];
    private bool _canRetry;
    private bool _isPatchReady;
    private bool _isLaunching;
    /// <summary>
    /// True only between BeginPatch and the success or failure call; UpdatePatchProgress checks it
    /// to drop late reports.
    /// </summary>
    private bool _isPatchRunning;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public string DetailText { get => _detailText; private set => Set(ref _detailText, value); }
    public double ProgressPercent { get => _progressPercent; private set => Set(ref _progressPercent, value); }
    public bool IsProgressIndeterminate { get => _isProgressIndeterminate; private set => Set(ref _isProgressIndeterminate, value); }
    public string ReleaseTitle { get => _releaseTitle; private set => Set(ref _releaseTitle, value); }
    public string ReleaseVersion { get => _releaseVersion; private set => Set(ref _releaseVersion, value); }
    public IReadOnlyList<string> ReleaseNotes { get => _releaseNotes; private set => Set(ref _releaseNotes, value); }
    public bool CanRetry { get => _canRetry; private set => Set(ref _canRetry, value); }
    /// <summary>
    /// Has no backing field, so Set never raises its change; SetPlayState raises it whenever either
    /// flag is written.
    /// </summary>
    public bool CanPlay => _isPatchReady && !_isLaunching;

    public void BeginLauncherUpdateCheck()
    {
        // Clears Play and Retry together, so a new check starts with neither button offered.
        SetPlayState(patchReady: false, launching: false);
        CanRetry = false;
        ShowStatus("Launcher güncellemesi kontrol ediliyor…", string.Empty, indeterminate: true);
    }

    /// <summary>
    /// Leaves the play state as BeginLauncherUpdateCheck set it, so Play stays off while the
    /// launcher restarts.
    /// </summary>
    public void SetLauncherUpdatePrepared() =>
        ShowStatus("Launcher güncellemesi hazır.", "Launcher yeniden başlatılıyor…", indeterminate: true);

    public void SetLauncherUpdateFailure(string message) => ShowFailure("Launcher güncellemesi kontrol edilemedi.", message);

    public void BeginPatch()
    {
        _isPatchRunning = true;
        // Resets the bar so a second run does not start from the previous run's 100.
        ProgressPercent = 0;
        ShowStatus("Oyun dosyaları kontrol ediliyor…", string.Empty, indeterminate: true);
    }

    public void UpdatePatchProgress(PatchProgress progress, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Progress<T> posts its reports, so one can arrive after the run has already ended.
        if (!_isPatchRunning)
            return;
        if (progress.Release is { } release)
            ShowRelease(release);

        // The default arm covers Completed and any stage not listed here.
        string status = progress.Stage switch
        {
            PatchStage.Checking => "Güncellemeler kontrol ediliyor…",
            PatchStage.Preparing => "Güncelleme hazırlanıyor…",
            PatchStage.Downloading => $"İndiriliyor ({progress.CompletedFiles}/{progress.TotalFiles} dosya)",
            PatchStage.Applying => "Güncelleme uygulanıyor…",
            _ => "Güncelleme tamamlandı."
        };
        string detail = string.Empty;
        if (progress.Stage == PatchStage.Downloading)
        {
            // Clamps elapsed time to one millisecond so a report at zero elapsed cannot divide by
            // zero; 10,485,760 bytes after 4 seconds gives 10 / 4 = 2.5 MB/sn.
            double seconds = Math.Max(elapsed.TotalSeconds, 0.001);
            detail = $"{progress.CurrentFile} · {progress.DownloadedBytes / 1024d / 1024d / seconds:0.0} MB/sn";
        }

        // Percent of total bytes, so 50 MiB of 200 MiB gives 25; with a total of zero or less the
        // bar shows 0 and, per the next line, is indeterminate unless the stage is Completed.
        ProgressPercent = progress.TotalBytes > 0 ? 100d * progress.DownloadedBytes / progress.TotalBytes : 0;
        ShowStatus(status, detail, indeterminate: progress.TotalBytes <= 0 && progress.Stage != PatchStage.Completed);
    }

    public void SetPatchSucceeded(PatchExecutionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Cleared before any display change, so a progress report posted afterwards cannot
        // overwrite the success text.
        _isPatchRunning = false;
        if (result.Release is { } release)
            ShowRelease(release);

        // Any outcome not listed, such as an applied update, gets the generic completion text.
        string status = result.Outcome switch
        {
            PatchOutcome.Disabled => "Otomatik güncelleme kapalı. Oyuna girebilirsin.",
            PatchOutcome.NoUpdate => "Oyun güncel. Oyuna girebilirsin.",
            PatchOutcome.Recovered => "Yarım kalan güncelleme kurtarıldı. Oyuna girebilirsin.",
            _ => "Güncelleme tamamlandı. Oyuna girebilirsin."
        };
        ProgressPercent = 100;
        ShowStatus(status, string.Empty, indeterminate: false);
        // Only this path sets the patch-ready flag, which makes CanPlay true while no launch is
        // under way.
        SetPlayState(patchReady: true, launching: false);
    }

    public void SetPatchFailure(string message)
    {
        _isPatchRunning = false;
        // A failed patch removes Play and, through ShowFailure, offers Retry instead.
        SetPlayState(patchReady: false, launching: false);
        ShowFailure("Güncelleme başarısız oldu.", message);
    }

    public void BeginLaunching()
    {
        // Keeps the current patch-ready value and only sets the launching flag, so CanPlay is
        // false for the whole launch.
        SetPlayState(_isPatchReady, launching: true);
        ShowStatus("Giriş yapılıyor…", string.Empty, indeterminate: true);
    }

    public void SetGameStarted()
    {
        SetPlayState(_isPatchReady, launching: false);
        ShowStatus("Oyun başlatıldı. İyi eğlenceler!", string.Empty, indeterminate: false);
    }

    /// <summary>
    /// Unlike the update and patch failures, this does not set CanRetry; Play comes back instead if
    /// the patch was ready.
    /// </summary>
    public void SetLaunchFailure(string message)
    {
        SetPlayState(_isPatchReady, launching: false);
        ShowStatus("Oyun başlatılamadı.", message, indeterminate: false);
    }

    private void ShowFailure(string status, string message)
    {
        ShowStatus(status, message, indeterminate: false);
        CanRetry = true;
    }

    private void ShowStatus(string status, string detail, bool indeterminate)
    {
        StatusText = status;
        DetailText = detail;
        IsProgressIndeterminate = indeterminate;
    }

    private void ShowRelease(PatchReleaseInfo release)
    {
        // A null title or version label becomes an empty string; the notes list is assigned as
        // given.
        ReleaseTitle = release.Title ?? string.Empty;
        ReleaseVersion = release.VersionLabel ?? string.Empty;
        ReleaseNotes = release.Notes;
    }

    private void SetPlayState(bool patchReady, bool launching)
    {
        _isPatchReady = patchReady;
        _isLaunching = launching;
        // Raised on every call, even when neither flag changed, because CanPlay has no stored
        // value to compare against.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanPlay)));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        // Uses the type's default equality, so for the notes list a different list instance counts
        // as a change even when its contents are equal.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
