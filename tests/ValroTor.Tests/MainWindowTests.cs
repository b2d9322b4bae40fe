/*
 * Runs the main window on Avalonia's headless platform and drives it from the patch result to the
 * game launch. The assembly attribute points at BuildAvaloniaApp here. RecordingGame acts as login
 * client, address resolver and game launcher at once, and RunUntil pumps the UI dispatcher while
 * the asynchronous work completes.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValroTor.Application;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ValroTor.Tests.MainWindowTests))]

namespace ValroTor.Tests;

[Trait("Host", "Windows")]
public sealed class MainWindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void ShowsThePatchOutcomeAndPlaysAfterLogin()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "The patch run takes a named semaphore; runs in the Windows-host pass.");
        using var site = new TestSite();
        site.PublishPatch(1, ("a.txt", "yeni"));
        var game = new RecordingGame();
        using var service = site.CreatePatchService();
        var window = new MainWindow(new LauncherApplication(
            "play.test", new DisabledLauncherUpdateCoordinator(), new PatchCoordinator(service), game, game, game));
        var viewModel = (LauncherViewModel)window.DataContext!;
        // OfType defers enumeration, so the buttons are looked up only at Single, after Show has
        // built the visual tree.
        var play = window.GetVisualDescendants().OfType<Button>();

        window.Show();
        RunUntil(() => viewModel.CanPlay);

        Assert.StartsWith("Güncelleme tamamlandı", viewModel.StatusText);
        Assert.Equal(["Birinci not", "İkinci not"], viewModel.ReleaseNotes);
        var playButton = play.Single(button => Equals(button.Content, "Oyna"));
        playButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // With empty fields the click is refused with the required-fields message, before any
        // login is attempted.
        Assert.Equal("Kullanıcı adı ve şifre zorunludur.", viewModel.DetailText);

        window.UsernameTextBox.Text = "oyuncu";
        window.PasswordTextBox.Text = "gizli";
        playButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        RunUntil(() => game.Launched is not null);

        Assert.Equal(("oyuncu", "gizli"), game.Credentials);
        // The window passes on the resolver's loopback address and the token returned by the login
        // client.
        Assert.Equal((IPAddress.Loopback, new string('b', 64)), game.Launched);
        RunUntil(() => viewModel.StatusText.StartsWith("Oyun başlatıldı"));
        window.Close();
    }

    private static void RunUntil(Func<bool> condition)
    {
        // Runs queued UI jobs up to 500 times with 10 ms pauses, about 5 seconds in all; the final
        // assert makes a condition that is never met fail the test.
        for (int attempt = 0; attempt < 500 && !condition(); attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }

        Assert.True(condition());
    }

    private sealed class RecordingGame : ILauncherLoginClient, IServerAddressResolver, IGameProcessLauncher
    {
        public (string, string)? Credentials { get; private set; }
        public (IPAddress, string)? Launched { get; private set; }

        public Task<LauncherLoginTicket> AuthenticateAsync(LauncherLoginRequest request, CancellationToken cancellationToken)
        {
            Credentials = (request.Username, request.Password);
            return Task.FromResult(new LauncherLoginTicket(new string('b', 64), 300));
        }

        public Task<IPAddress> ResolveIpv4AddressAsync(string hostName, CancellationToken cancellationToken) =>
            Task.FromResult(IPAddress.Loopback);

        public void LaunchGame(IPAddress serverAddress, string loginToken) => Launched = (serverAddress, loginToken);
    }
}
