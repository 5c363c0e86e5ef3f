using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        // Profile checks register their tasks here so a client switch can wait for them.
        readonly List<Task> profileCheckTasks = new List<Task>();
        // False when accounts.dat could not be decrypted: the profile runs with no accounts and
        // none can be added, so the original file is never overwritten.
        bool vaultAvailable = true;
        static bool stylesLoaded;

        /// <summary>
        /// Builds the window on a profile folder and a client folder. monitorProfiles queues the
        /// profile checks at start; online starts the network monitors (server statistics,
        /// Telegram feeds, background video, self-update); support polls a saved support ticket.
        /// </summary>
        public Launcher(Storage storage, bool monitorProfiles, string clientFolder, bool online, bool support)
        {
            EnsureApplication();
            this.storage = storage;
            this.monitorProfiles = monitorProfiles;
            profileDataRoot = storage.Folder;
            profileApplicationRoot = Path.GetFullPath(clientFolder);
            ClientProfiles.Initialize(profileDataRoot, profileApplicationRoot);
            this.clientFolder = ClientProfiles.Active.ClientRoot(profileApplicationRoot);
            settings = storage.LoadSettings();
            settings.Executable = ClientProfiles.Active.Executable;
            // settings.json never stores the source, so a profile starts on the embedded one; a
            // test fixture may name its own.
            if (string.IsNullOrEmpty(settings.ManifestSource)) settings.ManifestSource = TalroNo.EmbeddedUpdateSource.Url;
            // An unreadable vault opens the profile with no accounts, as SwitchClientAsync does.
            try { accounts = storage.LoadAccounts() ?? new List<Account>(); }
            catch
            {
                accounts = new List<Account>();
                vaultAvailable = false;
            }
            ConfigureUpdatePackage();
            telegramCursor = new TelegramUnreadCursor(storage.Folder, "dramevex");
            communityCursor = new TelegramUnreadCursor(storage.Folder, "dramevexcommunity");
            supportCancellation = new CancellationTokenSource();
            CreateSupportClient = () => new SupportChatClient();
            OpenLink = OpenInBrowser;

            // The views are embedded XAML read at run time: compiled XAML would need the build to
            // resolve System.Web for the markup compiler.
            using (var view = Program.Resource("LauncherWindow.xaml")) Window = (Window)XamlReader.Load(view);
            localizedControls = new List<Action>();
            CollectLocalizedTexts(Window);
            LoadBannerImage("HeroImage", "banner.png");
            LoadBannerImage("LogoImage", "l2chill-logo.png");
            ConfigureDownloadProgress();
            ConfigureUpdateActions();
            ConfigureLauncherContent(online);
            // ConfigureLauncherContent makes the one-minute timer; StartServerContent runs it.
            if (online) Window.Loaded += delegate { StartServerContent(); };
            ConfigureSocialLinks(online);
            ConfigureSupportChat(support);
            // The background video downloads and caches the banner video, so it is the one
            // started; ConfigureBannerVideo plays HeroVideo, which has no source.
            if (online) ConfigureBackgroundVideo();
            // StartVersionMonitoring makes the first check on load; the three-hour loop follows.
            // StartVersionMonitor would start a new loop on every five-minute tick.
            StartVersionMonitoring();
            Window.Loaded += async delegate { await RunVersionMonitorAsync(); };
            if (online) StartSelfUpdateMonitoring();
            WireControls();
            ApplyLanguage(settings.UiLanguage);
            if (!vaultAvailable)
                Window.Loaded += delegate { Notice(Locale.T("Хранилище аккаунтов не удалось расшифровать. Исходный accounts.dat сохранён без изменений. Откройте лаунчер под той учётной записью Windows, где аккаунты были сохранены.")); };
            QueueProfileChecks();
            // Registered last, so the other Closed handlers (closed = true among them) run before
            // running work is cancelled.
            Window.Closed += delegate { cancelCurrent.Cancel(); };
        }

        /// <summary>The application with the launcher styles; made when no application runs yet.</summary>
        internal static void EnsureApplication()
        {
            var app = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            if (stylesLoaded) return;
            using (var styles = Program.Resource("Styles.xaml"))
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(styles));
            stylesLoaded = true;
        }

        static void OpenInBrowser(string url)
        {
            using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
        }

        T Find<T>(string name) where T : class
        {
            return (T)Window.FindName(name);
        }

        void WireControls()
        {
            Find<Button>("Play").Click += delegate { PlayClicked(); };
            Find<Button>("CheckFiles").Click += delegate { UpdateClicked(); };
            Find<Button>("RepairClientAction").Click += delegate { UpdateFromActions(); };
            var toggle = Find<ToggleButton>("UpdateMenuToggle");
            toggle.Checked += OnUpdateMenuToggled;
            toggle.Unchecked += OnUpdateMenuToggled;
            Find<Button>("SettingsTop").Click += delegate { ShowSettings(); };
            Find<Button>("OpenSettingsDialog").Click += delegate { ShowSettings(); };
            Find<Button>("ShowDetails").Click += delegate { ShowDetails(); };
            Find<Button>("CloseSettings").Click += delegate { ShowPanel(null); };
            Find<Button>("LanguageButton").Click += delegate { ToggleLanguage(); };
            Find<Button>("ClientSelector").Click += delegate { ShowClientSelector(); };
            Find<Button>("AddAccount").Click += delegate { EditAccount(null); };
            Find<Button>("SupportButton").Click += delegate { ShowSupport(null, false); };
            // TelegramButton and CommunityButton are wired by ConfigureSocialLinks.
            Window.PreviewKeyDown += (s, e) =>
            {
                // With Alt held WPF reports Key.System and the real key in SystemKey.
                if (!IsAdminShortcut(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers)) return;
                e.Handled = true;
                OpenAdmin();
            };
            Window.Closing += OnWindowClosing;
        }

        /// <summary>
        /// A close during an update, launch or client switch cancels that work; the work closes
        /// the window when it ends, because closeRequested is set.
        /// </summary>
        void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (!busy && loginCancellation == null && !switchingClient) return;
            e.Cancel = true;
            closeRequested = true;
            if (cancellation != null) cancellation.Cancel();
            if (loginCancellation != null) loginCancellation.Cancel();
        }

        /// <summary>
        /// Remembers the Russian text of every unnamed text, string content and tooltip of the
        /// window, so ApplyLanguage can show it in the current language.
        /// </summary>
        void CollectLocalizedTexts(DependencyObject element)
        {
            var text = element as TextBlock;
            if (text != null && string.IsNullOrEmpty(text.Name) && !string.IsNullOrEmpty(text.Text))
            {
                var russian = text.Text;
                localizedControls.Add(() => text.Text = Locale.T(russian));
            }
            var content = element as ContentControl;
            // CheckFiles and SupportButton get their texts from SetBusy and UpdateSupportBadge.
            if (content != null && content.Content is string && content.Name != "CheckFiles" && content.Name != "SupportButton")
            {
                var russian = (string)content.Content;
                localizedControls.Add(() => content.Content = Locale.T(russian));
            }
            var framework = element as FrameworkElement;
            if (framework != null && framework.ToolTip is string)
            {
                var russian = (string)framework.ToolTip;
                localizedControls.Add(() => framework.ToolTip = Locale.T(russian));
            }
            foreach (var child in LogicalTreeHelper.GetChildren(element))
            {
                var node = child as DependencyObject;
                if (node != null) CollectLocalizedTexts(node);
            }
        }

        /// <summary>Shows every text of the window in the language ("ru" or "en").</summary>
        internal void ApplyLanguage(string language)
        {
            Locale.Language = language;
            foreach (var apply in localizedControls) apply();
            ApplyServerContentLanguage();
            RefreshClientSelector();
            RefreshAccounts();
            UpdateSupportBadge();
            if (Find<DockPanel>("Details").Visibility == Visibility.Visible) ShowDetails();
            // Running work keeps the status and button texts it set.
            if (!Idle) return;
            SetBusy(false);
            UpdateSettingsStatus();
        }

        void ToggleLanguage()
        {
            var previous = settings.UiLanguage;
            settings.UiLanguage = previous == "en" ? "ru" : "en";
            try { storage.SaveSettings(settings); }
            catch (Exception error)
            {
                settings.UiLanguage = previous;
                Notice(error.Message);
                return;
            }
            ApplyLanguage(settings.UiLanguage);
        }

        internal void Notice(string text)
        {
            MessageBox.Show(Window, text, Window.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>The in-window settings panel; Update opens it after a failed check.</summary>
        void OpenSettings()
        {
            ShowPanel("Settings");
        }

        void ShowDetails()
        {
            Find<TextBlock>("DetailsText").Text = Locale.T("Папка клиента: ") + clientFolder + "\n" +
                Locale.T("Папка профиля: ") + storage.Folder + "\n" +
                Locale.T("Версия апдейтера: ") + SelfUpdateService.CurrentVersion.ToString(3);
            ShowPanel("Details");
        }

        /// <summary>Shows one of the Settings, Details and Admin panels, or none when name is null.</summary>
        void ShowPanel(string name)
        {
            foreach (var panel in new[] { "Settings", "Details", "Admin" })
                Find<DockPanel>(panel).Visibility = panel == name ? Visibility.Visible : Visibility.Collapsed;
            Find<Button>("CloseSettings").Visibility = name == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The settings dialog: interface language, whether launch options are asked each time,
        /// launch options and a full client check (SettingsDialog holds the handlers).
        /// </summary>
        void ShowSettings()
        {
            StackPanel body;
            var dialog = Dialog(Locale.T("Настройки"), 460, out body);
            var handlers = new SettingsDialog { dialog = dialog, launcher = this };
            body.Children.Add(new TextBlock { Text = Locale.T("Язык интерфейса"), FontSize = 12, Foreground = Brush("#C1C1C2"), Margin = new Thickness(0, 4, 0, 7) });
            body.Children.Add(new RadioButton { Content = "Русский", GroupName = "language", IsChecked = settings.UiLanguage != "en", Margin = new Thickness(0, 0, 0, 6) });
            handlers.en = new RadioButton { Content = "English", GroupName = "language", IsChecked = settings.UiLanguage == "en" };
            body.Children.Add(handlers.en);
            handlers.ask = new CheckBox { Content = Locale.T("Спрашивать параметры при каждом запуске"), IsChecked = !settings.RememberLaunchChoice, Margin = new Thickness(0, 16, 0, 0) };
            body.Children.Add(handlers.ask);
            var save = new Button { Content = Locale.T("Сохранить настройки"), Style = (Style)Application.Current.FindResource("Primary"), Margin = new Thickness(0, 18, 0, 0), IsDefault = true };
            save.Click += handlers.Save;
            body.Children.Add(save);
            // Launch options and the full check start work, so they wait while other work runs.
            var launch = new Button { Content = Locale.T("Параметры запуска…"), Margin = new Thickness(0, 10, 0, 0), IsEnabled = Idle };
            launch.Click += handlers.ChooseLaunch;
            body.Children.Add(launch);
            var repair = new Button { Content = Locale.T("Проверить и восстановить клиент"), Margin = new Thickness(0, 10, 0, 0), IsEnabled = Idle };
            repair.Click += handlers.ForceUpdate;
            body.Children.Add(repair);
            dialog.ShowDialog();
        }

        /// <summary>Runs one client version check; restart drops a check already running first.</summary>
        Task RunVersionCheckAsync(bool restart)
        {
            if (restart) StopVersionCheck();
            return CheckVersion();
        }

        static async Task DrainTasksAsync(List<Task> tasks)
        {
            // A finishing check may register another, so the list is read again until empty.
            while (tasks.Count > 0) await Task.WhenAll(tasks.ToArray());
        }

        /// <summary>The profile's checks: voice state cleanup, then the version and self-update status.</summary>
        Task RefreshProfileStatusesAsync()
        {
            return CleanupVoiceStateAsync();
        }

        /// <summary>Points the updater library at the client folder; results for another folder are dropped.</summary>
        void ConfigureUpdatePackage()
        {
            TalroNo.AppPaths.ClientRoot = clientFolder;
            TalroNo.AppPaths.GameDirectory = ClientProfiles.Active.IsUe5 ? "" : "system";
            plan = null;
            availability = TalroNo.UpdateAvailability.Unknown;
            versionCheckFailed = false;
        }

        async Task LoadServerOnline(CancellationToken token)
        {
            var online = await FetchServerOnline(token);
            if (!closed) Find<TextBlock>("ServerOnline").Text = online.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The player count from the online statistics: a bare number or a JSON object with an
        /// "online" number. Anything else is refused, so the indicator shows no data.
        /// </summary>
        internal static int ParseServerOnline(string content)
        {
            return ServerOnline.Parse(content);
        }
    }

    /// <summary>
    /// ParseServerOnline's rule, outside Launcher: Mono cannot load Launcher (its fields name WPF
    /// types), and the self-test checks the rule there.
    /// </summary>
    internal static class ServerOnline
    {
        internal static int Parse(string content)
        {
            var text = (content ?? "").Trim();
            int count;
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out count)) return count;
            object value = null;
            try
            {
                var fields = Storage.Json().Deserialize<Dictionary<string, object>>(text);
                if (fields != null) fields.TryGetValue("online", out value);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            if (value is int && (int)value >= 0) return (int)value;
            throw new InvalidDataException("Invalid online statistics response.");
        }
    }
}
