using LanvaRel.Patching;

namespace ValroTor.Application;

/// <summary>Used when self-update is off or the launcher is not the packaged executable.</summary>
internal sealed class DisabledLauncherUpdateCoordinator : ILauncherUpdateCoordinator
{
    public Task<LauncherUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new LauncherUpdateCheckResult(LauncherUpdateOutcome.Disabled, Release: null, Preparation: null));

    public void Dispose()
    {
    }
}

/// <summary>
/// Forwards to the service; disposing it disposes the service and, through it, the transport.
/// </summary>
internal sealed class LauncherUpdateCoordinator : ILauncherUpdateCoordinator
{
    private readonly LauncherUpdateService _service;

    public LauncherUpdateCoordinator(LauncherUpdateService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public Task<LauncherUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken) =>
        _service.CheckForUpdateAsync(cancellationToken);

    public void Dispose() => _service.Dispose();
}

/// <summary>
/// Owns the PatchService; disposal is passed on to it.
/// </summary>
internal sealed class PatchCoordinator : IDisposable
{
    private readonly PatchService _service;

    public PatchCoordinator(PatchService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public Task<PatchExecutionResult> ExecuteAsync(IProgress<PatchProgress>? progress, CancellationToken cancellationToken) =>
        _service.ExecuteAsync(progress, cancellationToken);

    public void Dispose() => _service.Dispose();
}
