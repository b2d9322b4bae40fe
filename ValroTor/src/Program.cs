/*
 * The entry point either acts as the self-update helper or builds the launcher's services and
 * starts the Avalonia desktop app. In helper mode it applies a verified update request and
 * restarts, and on failure it sets exit code 1. Otherwise it loads configuration from the
 * application directory, wires patching, launcher updates, DNS resolution, login and game launch
 * into LauncherApplication, and runs the UI until it closes. It then disposes the login HTTP
 * client and both coordinators.
 */
using Avalonia;
using System.Net.Http;
using Avalonia.Controls.ApplicationLifetimes;
using LanvaRel.Patching;
using ValroTor.Application;
using ValroTor.Infrastructure;
namespace ValroTor;

internal static class Program
{
    private static PatchCoordinator? _patchCoordinator;
    private static ILauncherUpdateCoordinator? _launcherUpdateCoordinator;
    private static HttpClient? _loginHttpClient;

    /// <summary>
    /// This is assigned just before the UI starts and stays null if any setup step throws first.
    /// </summary>
    internal static LauncherApplication? LauncherApplication { get; private set; }

    [STAThread]
    private static void Main(string[] arguments)
    {
        IErrorPresenter errorPresenter = new MessageBoxErrorPresenter();
        // This is checked before any configuration is loaded. The helper path returns without
        // starting the UI or creating any of the disposable services.
        if (LauncherSelfUpdateHelper.ShouldHandleAsHelper(arguments))
        {
            try
            {
                LauncherSelfUpdateHelper.ApplyAndRestart(
                    LauncherSelfUpdateHelper.ReadVerifiedRequest(
                        LauncherSelfUpdateHelper.ParseHelperInvocation(arguments)));
            }
            catch (Exception exception)
            {
                errorPresenter.ShowError($"Launcher güncellemesi uygulanamadı: {exception.Message}");
                Environment.ExitCode = 1;
            }

            return;
        }

        try
        {
            var configuration = LauncherConfigurationLoader.Load(AppContext.BaseDirectory);
            var manifestUri = new Uri(configuration.Patch.ManifestUri, UriKind.Absolute);
            var options = new PatchOptions
            {
                GameRoot = AppContext.BaseDirectory,
                Channel = configuration.Patch.Channel,
                ManifestUri = manifestUri,
                IsEnabled = configuration.Patch.IsEnabled,
                TrustedSubjectPublicKeys = TrustedPatchKeys.All
            };

            var transport = new HttpPatchTransport(manifestUri, options.AllowLoopbackHttpForTests);
            _patchCoordinator = new PatchCoordinator(
                new PatchService(options, transport, new SystemGameProcessProbe()));
            _launcherUpdateCoordinator = CreateLauncherUpdateCoordinator(
                configuration.LauncherUpdate,
                AppContext.BaseDirectory);

            IServerAddressResolver serverAddressResolver = new DnsServerAddressResolver();
            var loginUri = new Uri(configuration.Authentication.LoginUri, UriKind.Absolute);
            // The login client gets its own handler with redirects and cookies turned off, so a
            // 3xx reply reaches HttpsLauncherLoginClient as a non-success status instead of being
            // followed. Each request times out after 12 seconds.
            _loginHttpClient = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            ILauncherLoginClient loginClient = new HttpsLauncherLoginClient(_loginHttpClient, loginUri);
            IGameProcessLauncher gameLauncher = new GameProcessLauncher(AppContext.BaseDirectory);

            LauncherApplication = new LauncherApplication(
                configuration.ServerHostName,
                _launcherUpdateCoordinator,
                _patchCoordinator,
                serverAddressResolver,
                loginClient,
                gameLauncher);

            // This call blocks until the desktop lifetime ends, so the finally block runs only
            // after the window closes or startup fails.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(arguments);
        }
        catch (Exception exception)
        {
            errorPresenter.ShowError($"Launcher başlatılamadı: {exception.Message}");
        }
        finally
        {
            // The null-conditional calls cover a failure partway through setup, when some of these
            // objects were never created.
            _loginHttpClient?.Dispose();
            _launcherUpdateCoordinator?.Dispose();
            _patchCoordinator?.Dispose();
        }
    }

    private static ILauncherUpdateCoordinator CreateLauncherUpdateCoordinator(
        LauncherUpdateConfiguration? configuration,
        string installRoot)
    {
        // A missing section, a disabled flag, or a process not running as the packaged launcher
        // each yield DisabledLauncherUpdateCoordinator, and no manifest URI is parsed or transport
        // built.
        if (configuration is null || !configuration.IsEnabled ||
            !LauncherSelfUpdateHelper.IsPackagedLauncherProcess())
        {
            return new DisabledLauncherUpdateCoordinator();
        }

        var manifestUri = new Uri(configuration.ManifestUri, UriKind.Absolute);
        var options = new LauncherUpdateOptions
        {
            InstallRoot = installRoot,
            Channel = configuration.Channel,
            ManifestUri = manifestUri,
            IsEnabled = configuration.IsEnabled,
            TrustedSubjectPublicKeys = TrustedPatchKeys.All
        };
        var transport = new HttpPatchTransport(manifestUri);
        return new LauncherUpdateCoordinator(new LauncherUpdateService(options, transport));
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
