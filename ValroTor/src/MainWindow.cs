using System;
using System.CodeDom.Compiler;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ValroTor.Application;
using ValroTor.Infrastructure;
using System.Diagnostics.CodeAnalysis;

namespace ValroTor
{
    internal partial class MainWindow : Window
    {
        private readonly LauncherApplication _application;
        private readonly LauncherViewModel _viewModel = new();
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        private bool _isLauncherUpdateRunning;
        private bool _isPatchRunning;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal TextBox UsernameTextBox;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal TextBox PasswordTextBox;

        public MainWindow(LauncherApplication application)
        {
            _application = application;
            DataContext = _viewModel;
            Resources["FramedContentTemplate"] = CreateFramedContentTemplate();
            Resources["BulletItemTemplate"] = CreateBulletItemTemplate();

            InitializeComponent();

            Opened += HandleOpened;
            Closing += HandleClosing;
        }

        private async void HandleOpened(object? sender, EventArgs eventArgs)
        {
            await RunLauncherUpdateThenPatchAsync();
        }

        private void HandleTitleBarPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
        {
            if (eventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed == false)
            {
                return;
            }

            BeginMoveDrag(eventArgs);
        }

        private void HandleMinimizeClick(object? sender, RoutedEventArgs eventArgs)
        {
            WindowState = WindowState.Minimized;
        }

        private void HandleCloseClick(object? sender, RoutedEventArgs eventArgs)
        {
            Close();
        }

        private async void HandleRetryClick(object? sender, RoutedEventArgs eventArgs)
        {
            await RunLauncherUpdateThenPatchAsync();
        }

        private async void HandlePlayClick(object? sender, RoutedEventArgs eventArgs)
        {
            if (_viewModel.CanPlay == false)
            {
                return;
            }

            string username = UsernameTextBox.Text?.Trim() ?? string.Empty;
            string password = PasswordTextBox.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                _viewModel.SetLaunchFailure("Kullanıcı adı ve şifre zorunludur.");
                return;
            }

            UsernameTextBox.IsEnabled = false;
            PasswordTextBox.IsEnabled = false;
            PasswordTextBox.Text = string.Empty;
            _viewModel.BeginLaunching();

            try
            {
                await _application.AuthenticateAndLaunchGameAsync(
                    new LauncherLoginRequest(username, password),
                    _lifetimeCancellation.Token);
                _viewModel.SetGameStarted();
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _viewModel.SetLaunchFailure(exception.Message);
            }
            finally
            {
                password = string.Empty;
                UsernameTextBox.IsEnabled = true;
                PasswordTextBox.IsEnabled = true;
            }
        }

        private async Task RunPatchAsync()
        {
            if (_isPatchRunning || _lifetimeCancellation.IsCancellationRequested)
            {
                return;
            }

            _isPatchRunning = true;
            _viewModel.BeginPatch();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var progress = new System.Progress<LanvaRel.Patching.PatchProgress>(update =>
            {
                _viewModel.UpdatePatchProgress(update, stopwatch.Elapsed);
            });

            try
            {
                var result = await _application.ApplyUpdatesAsync(progress, _lifetimeCancellation.Token);
                _viewModel.SetPatchSucceeded(result);
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _viewModel.SetPatchFailure(exception.Message);
            }
            finally
            {
                stopwatch.Stop();
                _isPatchRunning = false;
            }
        }

        private async Task RunLauncherUpdateThenPatchAsync()
        {
            if (_isLauncherUpdateRunning || _lifetimeCancellation.IsCancellationRequested)
            {
                return;
            }

            _isLauncherUpdateRunning = true;
            _viewModel.BeginLauncherUpdateCheck();

            try
            {
                var launcherResult = await _application.CheckLauncherUpdateAsync(_lifetimeCancellation.Token);
                if (launcherResult.Outcome is LanvaRel.Patching.LauncherUpdateOutcome.NoUpdate or LanvaRel.Patching.LauncherUpdateOutcome.Disabled)
                {
                    await RunPatchAsync();
                    return;
                }

                if (launcherResult.Outcome != LanvaRel.Patching.LauncherUpdateOutcome.UpdatePrepared ||
                    launcherResult.Preparation == null)
                {
                    throw new InvalidOperationException("Launcher güncelleme kontrolü geçersiz bir sonuç döndürdü.");
                }

                _viewModel.SetLauncherUpdatePrepared();
                LauncherSelfUpdateHelper.StartTrustedHelper(launcherResult.Preparation);
                Close();
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _viewModel.SetLauncherUpdateFailure(exception.Message);
            }
            finally
            {
                _isLauncherUpdateRunning = false;
            }
        }

        private void HandleClosing(object? sender, WindowClosingEventArgs eventArgs)
        {
            _lifetimeCancellation.Cancel();
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            UsernameTextBox = nameScope?.Find<Avalonia.Controls.TextBox>("UsernameTextBox")!;
            PasswordTextBox = nameScope?.Find<Avalonia.Controls.TextBox>("PasswordTextBox")!;
        }
    }
}
