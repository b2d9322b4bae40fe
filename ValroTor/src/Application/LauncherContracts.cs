using System.Net;
using LanvaRel.Patching;

namespace ValroTor.Application;

internal interface IServerAddressResolver
{
    /// <summary>
    /// Implementations return an IPv4 address; callers pass the configured server host name.
    /// </summary>
    Task<IPAddress> ResolveIpv4AddressAsync(string hostName, CancellationToken cancellationToken);
}

internal interface ILauncherLoginClient
{
    Task<LauncherLoginTicket> AuthenticateAsync(LauncherLoginRequest request, CancellationToken cancellationToken);
}

internal interface IGameProcessLauncher
{
    void LaunchGame(IPAddress serverAddress, string loginToken);
}

internal interface IErrorPresenter
{
    void ShowError(string message);
}

/// <summary>
/// Disposable so the application can release either coordinator the same way.
/// </summary>
internal interface ILauncherUpdateCoordinator : IDisposable
{
    Task<LauncherUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken);
}

internal sealed record LauncherLoginRequest(string Username, string Password);

internal sealed record LauncherLoginTicket(string Token, int ExpiresInSeconds);
