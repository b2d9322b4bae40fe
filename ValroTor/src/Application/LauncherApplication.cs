using LanvaRel.Patching;

namespace ValroTor.Application;

/// <summary>
/// What the window asks of the launcher: the self-update check, the game patch, and login
/// followed by the game start.
/// </summary>
internal sealed class LauncherApplication
{
    private readonly string _serverHostName;
    private readonly ILauncherUpdateCoordinator _launcherUpdateCoordinator;
    private readonly PatchCoordinator _patchCoordinator;
    private readonly IServerAddressResolver _serverAddressResolver;
    private readonly ILauncherLoginClient _loginClient;
    private readonly IGameProcessLauncher _gameLauncher;

    public LauncherApplication(
        string serverHostName,
        ILauncherUpdateCoordinator launcherUpdateCoordinator,
        PatchCoordinator patchCoordinator,
        IServerAddressResolver serverAddressResolver,
        ILauncherLoginClient loginClient,
        IGameProcessLauncher gameLauncher)
    {
        _serverHostName = serverHostName;
        _launcherUpdateCoordinator = launcherUpdateCoordinator ?? throw new ArgumentNullException(nameof(launcherUpdateCoordinator));
        _patchCoordinator = patchCoordinator ?? throw new ArgumentNullException(nameof(patchCoordinator));
        _serverAddressResolver = serverAddressResolver ?? throw new ArgumentNullException(nameof(serverAddressResolver));
        _loginClient = loginClient ?? throw new ArgumentNullException(nameof(loginClient));
        _gameLauncher = gameLauncher ?? throw new ArgumentNullException(nameof(gameLauncher));
    }

    /// <summary>
    /// Results and exceptions come straight from the coordinator; nothing is caught here.
    /// </summary>
    public Task<LauncherUpdateCheckResult> CheckLauncherUpdateAsync(CancellationToken cancellationToken) =>
        _launcherUpdateCoordinator.CheckForUpdateAsync(cancellationToken);

    /// <summary>
    /// Progress reports may arrive after this task ends, which LauncherViewModel ignores.
    /// </summary>
    public Task<PatchExecutionResult> ApplyUpdatesAsync(
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken) =>
        _patchCoordinator.ExecuteAsync(progress, cancellationToken);

    /// <summary>
    /// Any exception from login or address resolution propagates, so the game is started only after
    /// both succeed.
    /// </summary>
    public async Task AuthenticateAndLaunchGameAsync(
        LauncherLoginRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The server address is resolved only after a successful login, so a refused login never
        // touches DNS or the game client.
        LauncherLoginTicket ticket = await _loginClient.AuthenticateAsync(request, cancellationToken).ConfigureAwait(false);
        var serverAddress = await _serverAddressResolver
            .ResolveIpv4AddressAsync(_serverHostName, cancellationToken)
            .ConfigureAwait(false);
        // The login token is handed only to the game launcher, together with the resolved server
        // address.
        _gameLauncher.LaunchGame(serverAddress, ticket.Token);
    }
}
