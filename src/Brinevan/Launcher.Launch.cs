using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        // The local port the gateway keys this computer's world snapshots by: the login proxy's.
        int socksPort = L2ChillHardLaunch.LoginPort;
        // How long a prepared login client has to confirm the launch.
        TimeSpan updaterTimeout = TimeSpan.FromMinutes(2);
        // The login window of a launch prepared earlier, and the outcome it will report.
        IntPtr loginWindowHandle;
        PendingLaunchOutcome pendingLaunchOutcome;
        // Cancelled when the window closes (see the constructor), so gateway waits and downloads
        // stop with it.
        readonly CancellationTokenSource cancelCurrent = new CancellationTokenSource();

        Task<GatewayProof> PostJson(string url, GatewayProofRequest body, string token)
        {
            return L2ChillHardLaunch.PostJson(url, body, token);
        }

        Task WaitGatewayPersisted(string runId, string token, string clientKey, string worldAllow, int port, CancellationToken cancel)
        {
            return L2ChillHardLaunch.WaitPersisted(runId, token, clientKey, worldAllow, port, updaterTimeout, cancel);
        }

        Task<string> RequestLaunchProof(Uri transport, string runId)
        {
            return L2ChillHardLaunch.RequestProof(transport, runId);
        }

        Task<PreparedWorldList> FetchWorldSnapshot(int port, string token, CancellationToken cancel)
        {
            return L2ChillHardLaunch.FetchWorldSnapshot(port, token, cancel);
        }

        /// <summary>Stops tracking the login client's window: closing it is no longer a cancel.</summary>
        void DetachLoginClient()
        {
            loginWindowHandle = IntPtr.Zero;
        }

        void ForgetPreparedLaunch()
        {
            pendingLaunchOutcome = null;
            loginWindowHandle = IntPtr.Zero;
        }

        /// <summary>Lets a pending outcome settle before the launch is failed, ignoring how it ends.</summary>
        async Task WaitPendingOutcome()
        {
            var outcome = pendingLaunchOutcome;
            if (outcome == null) return;
            outcome.Abandon();
            try { await outcome.Task; }
            catch (Exception) { }
        }

        /// <summary>A game that the gateway did not confirm may not stay open.</summary>
        void FailUnconfirmedLaunch()
        {
            var handle = loginWindowHandle;
            ForgetPreparedLaunch();
            NativeProcess.RequestClose(handle);
            NativeProcess.CloseGames();
            SetStatus(Locale.T("Запуск не подтверждён"), Locale.T("Игра закрыта. Попробуйте запустить ещё раз"), 0);
        }

        void ShowPlayBlocked(string reason)
        {
            SetStatus(Locale.T("Запуск недоступен"), reason, 0);
        }

        Task Delay(int milliseconds)
        {
            return Task.Delay(milliseconds);
        }

        void RestoreGameBackups()
        {
            GameOptions.Restore(Path.GetDirectoryName(AutoLogin.SelectExecutable(clientFolder, settings.Executable)));
        }

        /// <summary>
        /// Takes the launch options' overlay off, so updates and version checks judge the published
        /// files; false while the game runs from this client, when the overlay stays.
        /// </summary>
        bool RestoreClosedGame()
        {
            try { Updater.EnsureGameClosed(clientFolder); }
            catch (GameRunningException) { return false; }
            RestoreGameBackups();
            return true;
        }

        /// <summary>While a launch or its probe runs, everything that could start other work is off.</summary>
        void SetLaunchBusy(bool value)
        {
            var idle = !value && !busy;
            Find<Button>("Play").IsEnabled = Find<Button>("SettingsTop").IsEnabled = Find<Button>("LanguageButton").IsEnabled = idle;
            Find<Button>("ClientSelector").IsEnabled = Find<Button>("CheckFiles").IsEnabled = idle;
            SetUpdateActionsEnabled(idle && !selfInstalling);
            SetDownloadProgressActive(value);
        }

        /// <summary>No update, launch, client switch or self-install runs.</summary>
        bool Idle { get { return !busy && loginCancellation == null && !switchingClient && !selfInstalling; } }

        /// <summary>Play is offered only when idle.</summary>
        void UpdatePlayReadiness()
        {
            Find<Button>("Play").IsEnabled = Idle;
        }

        /// <summary>
        /// The launch options dialog: game language and renderer (DXVK only with Vulkan), and
        /// whether to remember the choice. Saves and returns true on confirm; false when closed.
        /// </summary>
        bool ShowLaunchOptions(RendererSupport support)
        {
            StackPanel body;
            var dialog = Dialog(Locale.T("Параметры запуска"), 460, out body);
            Description(body, Locale.T("Выберите язык игры и способ отрисовки. Их можно изменить в настройках."));
            body.Children.Add(new TextBlock { Text = Locale.T("Язык игры"), FontSize = 12, Foreground = Brush("#C1C1C2"), Margin = new Thickness(0, 4, 0, 7) });
            var russian = new RadioButton { Content = Locale.T("Русский"), GroupName = "GameLanguage", IsChecked = settings.GameLanguage != "e", Margin = new Thickness(0, 0, 0, 6) };
            var english = new RadioButton { Content = "English", GroupName = "GameLanguage", IsChecked = settings.GameLanguage == "e" };
            body.Children.Add(russian); body.Children.Add(english);
            body.Children.Add(new TextBlock { Text = Locale.T("Рендер"), FontSize = 12, Foreground = Brush("#C1C1C2"), Margin = new Thickness(0, 16, 0, 7) });
            var native = new RadioButton { Content = Locale.T("Стандартный (DirectX)"), GroupName = "Renderer", Margin = new Thickness(0, 0, 0, 6) };
            var dxvk = new RadioButton { Content = Locale.T("DXVK (Vulkan)"), GroupName = "Renderer", IsEnabled = support.Vulkan };
            // A remembered DXVK choice without Vulkan falls back to the native renderer.
            if (settings.Renderer == "dxvk" && support.Vulkan) dxvk.IsChecked = true; else native.IsChecked = true;
            body.Children.Add(native); body.Children.Add(dxvk);
            if (!support.Vulkan) Description(body, Locale.T("Vulkan недоступен на этом компьютере, DXVK отключён."));
            var remember = new CheckBox { Content = Locale.T("Запомнить выбор и больше не спрашивать"), IsChecked = settings.RememberLaunchChoice, Margin = new Thickness(0, 16, 0, 0) };
            body.Children.Add(remember);
            var error = new TextBlock { Foreground = Brush("#CDC9C8"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 12 };
            body.Children.Add(error);
            var confirm = new Button { Content = Locale.T("Продолжить"), Style = (Style)Application.Current.FindResource("Primary"), Margin = new Thickness(0, 15, 0, 0), IsDefault = true };
            body.Children.Add(confirm);
            var confirmed = false;
            confirm.Click += delegate
            {
                // The old values come back if saving fails, so settings never hold an unsaved choice.
                var language = settings.GameLanguage; var renderer = settings.Renderer; var remembered = settings.RememberLaunchChoice;
                settings.GameLanguage = english.IsChecked == true ? "e" : "ru";
                settings.Renderer = dxvk.IsChecked == true ? "dxvk" : "native";
                settings.RememberLaunchChoice = remember.IsChecked == true;
                try { storage.SaveSettings(settings); confirmed = true; dialog.Close(); }
                catch (Exception e)
                {
                    settings.GameLanguage = language; settings.Renderer = renderer; settings.RememberLaunchChoice = remembered;
                    error.Text = Locale.T("Не удалось сохранить: ") + e.Message;
                }
            };
            dialog.ShowDialog();
            return confirmed;
        }
    }
}
