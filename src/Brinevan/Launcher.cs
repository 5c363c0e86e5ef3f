/*
 * Runs several parts of the launcher window: banner image and video playback that follows the
 * window's state, the client selector, the server-content status indicator, an animated download
 * progress bar, size-limited error reports, and an admin dialog that publishes client files to a
 * GitHub release. Most methods look up named controls through Find and hook window events, so they
 * must run after the window's controls exist. The closed flag, set in a Window.Closed handler,
 * stops queued and timed work once the window is gone. ConfigureDownloadProgress must run before
 * AnimateDownloadProgress or SetDownloadProgressActive, because those use the controls it stores
 * in fields. The publishing dialog uses the shared cancellation field to tell its Cancel button
 * and Closing handler that a publish is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalroNo;
using HttpClient = System.Net.Http.HttpClient;

namespace Brinevan {
    public sealed partial class Launcher {
        public readonly System.Windows.Window Window;
        Storage storage;
        string clientFolder;
        readonly string profileApplicationRoot;
        readonly string profileDataRoot;
        readonly bool monitorProfiles;
        Settings settings;
        List<Account> accounts;
        bool busy;
        CancellationTokenSource cancellation;
        CancellationTokenSource loginCancellation;
        UpdatePlan plan;
        DispatcherTimer selfUpdateTimer;
        CancellationTokenSource selfUpdateCancellation;
        PreparedUpdater pendingSelfUpdate;
        bool selfChecking;
        bool selfInstalling;
        DateTime nextSelfCheck;
        /// <summary>
        /// Hook that looks for a launcher update and returns a prepared updater, or a result the
        /// caller reads as "none"; the caller's token lets the check be cancelled.
        /// </summary>
        internal Func<CancellationToken, Task<PreparedUpdater>> CheckSelfUpdate;
        DispatcherTimer telegramFeedTimer;
        CancellationTokenSource telegramFeedCancellation;
        bool socialClosed;
        /// <summary>
        /// Callback for a new support chat message, so the host can raise a notification outside
        /// this window.
        /// </summary>
        internal Action<SupportChatMessage> SupportNotification;
        SupportChatStorage supportStorage;
        SupportChatState supportState;
        SupportChatClient supportClient;
        SupportChatNotificationCursor supportCursor;
        DispatcherTimer supportTimer;
        DispatcherTimer supportDraftTimer;
        Window supportWindow;
        StackPanel supportMessages;
        ScrollViewer supportScroll;
        TextBox supportInput, supportName, supportTelegram;
        TextBlock supportStatus, supportTicket, supportAttachmentLabel;
        Image supportAttachmentPreview;
        Button supportSend, supportAttach, supportRemoveAttachment;
        SupportChatAttachment supportAttachment;
        CancellationTokenSource supportImageCancellation;
        System.Windows.Forms.NotifyIcon supportTray;
        string supportFingerprint;
        bool supportPolling;
        bool supportSending;
        bool supportClosed;
        bool resumeSupportAfterClientSwitch;
        TaskCompletionSource<bool> supportPollCompletion;
        /// <summary>
        /// Win32 call that frees an icon handle, such as one taken from a bitmap for the tray icon,
        /// which the garbage collector does not release.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr handle);
        UpdateAvailability availability;
        CancellationTokenSource versionCancellation;
        DispatcherTimer versionTimer;
        bool checkingVersion;
        bool versionCheckFailed;
        bool closed;
        bool closeRequested;
        int versionGeneration;
        /// <summary>
        /// Hook that checks for a client update with a cancellation token; it is kept as a field so
        /// the check can be replaced.
        /// </summary>
        internal Func<CancellationToken, Task<UpdateAvailability>> VersionCheck;

        internal const string BannerVideoUrl = "https://game.example/template/site/default/videos/bg1.mp4";
        /// <summary>
        /// Loads an embedded image resource into the named Image control; a decodeWidth of 0 keeps
        /// the image's own pixel width, while a larger value decodes it scaled down to save memory.
        /// </summary>
        void LoadBannerImage(string name, string resource, int decodeWidth = 0) {
            using (var stream = Program.Resource(resource)) {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                image.DecodePixelWidth = decodeWidth;
                // OnLoad reads the whole stream during EndInit, which is required because the
                // using block disposes the stream right after this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // A frozen bitmap is immutable and can be shared across threads, and WPF does not
                // track it for changes.
                image.Freeze();
                Find<Image>(name).Source = image;
            }
        }

        /// <summary>
        /// Ties the banner video to the window: it plays only while the media is open and the
        /// window is visible, active and not minimized, and it is paused in every other case.
        /// </summary>
        void ConfigureBannerVideo() {
            var media = Find<MediaElement>("HeroVideo");
            var videoOpened = false;
            // Shared by every handler below, so any change in window state rechecks all conditions
            // at once rather than each handler deciding on its own.
            Action playback = () => {
                if (closed || !videoOpened || Window.WindowState == WindowState.Minimized ||
                    !Window.IsVisible || !Window.IsActive) {
                    if (media.CanPause) media.Pause();
                    return;
                }
                try {
                    // Rewinds a clip that has reached its end before calling Play, because Play at
                    // the end position would show nothing.
                    if (media.NaturalDuration.HasTimeSpan && media.Position >= media.NaturalDuration.TimeSpan) media.Position = TimeSpan.Zero;
                    media.Play();
                } catch (Exception error) {
                    // Only the exception type is logged, so a playback failure leaves the window
                    // running and adds one short line to the log.
                    FileLog.Write("hero-video", "play: " + error.GetType().Name);
                }
            };
            media.MediaOpened += (s, a) => {
                videoOpened = true;
                playback();
            };
            // Loops the clip by rewinding on end; playback() still pauses it if the window became
            // inactive in the meantime.
            media.MediaEnded += (s, a) => { media.Position = TimeSpan.Zero; playback(); };
            media.MediaFailed += (s, a) => {
                // Clearing the flag makes every later playback() call only pause, so a failed
                // source is never retried.
                videoOpened = false;
                FileLog.Write("hero-video", "load: " + a.ErrorException.GetType().Name);
                try { media.Stop(); } catch { }
            };
            Window.StateChanged += (s, a) => playback();
            Window.IsVisibleChanged += (s, a) => playback();
            Window.Activated += (s, a) => playback();
            Window.Deactivated += (s, a) => playback();
            Window.Closed += (s, a) => {
                videoOpened = false;
                // Stopping and clearing Source on close releases the media; errors are ignored
                // because the window is already going away.
                try { media.Stop(); media.Source = null; } catch { }
            };
            Window.Loaded += (s, a) => playback();
        }

        /// <summary>
        /// Folder used for updating the launcher itself: for a UE5 profile it is the folder of the
        /// install executable, otherwise it is the client folder.
        /// </summary>
        string SelfUpdateRoot {
            get {
                return ClientProfiles.Active.IsUe5
                    ? Path.GetDirectoryName(SelfUpdateInstall.Executable)
                    : clientFolder;
            }
        }
        static ImageSource ClientIcon(ClientProfile profile) {
            using (var stream = Program.Resource("client-l2.png")) {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        /// <summary>
        /// Refreshes the selector button from the active profile; call it again after switching
        /// profiles so the title and icon match.
        /// </summary>
        void RefreshClientSelector() {
            var profile = ClientProfiles.Active;
            Find<TextBlock>("ClientSelectorTitle").Text = profile.DisplayName;
            Find<Image>("ClientSelectorIcon").Source = ClientIcon(profile);
            Find<Button>("ClientSelector").ToolTip = Locale.T("Выберите клиент");
        }
        /// <summary>
        /// Queues a status refresh of the client profiles on the dispatcher, but only when profile
        /// monitoring is on and the window is still open.
        /// </summary>
        void QueueProfileChecks() {
            if (monitorProfiles && !closed) Window.Dispatcher.BeginInvoke(new Action(async () => {
                // Checked again inside the queued work, because the window can close between
                // queueing and running.
                if (closed) return;
                try { await RefreshProfileStatusesAsync(); }
                catch (Exception) { }
            }));
        }

        void ShowClientSelector() {
        }

        DispatcherTimer serverContentTimer;
        CancellationTokenSource serverContentCancellation;
        bool checkingServerContent;
        ServerContentState serverContentState;
        List<Action> localizedControls;
        const string WebsiteUrl = "https://game.example";
        const string CabinetUrl = "https://game.example/ru/sign-in";
        const string ProjectNewsUrl = "https://forum.game.example/index.php?/forum/49-%D0%BD%D0%BE%D0%B2%D0%BE%D1%81%D1%82%D0%B8-%D0%B8-%D0%BE%D0%B1%D0%BD%D0%BE%D0%B2%D0%BB%D0%B5%D0%BD%D0%B8%D1%8F/";
        const string ServerDescriptionUrl = "https://forum.game.example/index.php?/forum/3-%D0%BE%D0%BF%D0%B8%D1%81%D0%B0%D0%BD%D0%B8%D0%B5-%D1%85%D1%80%D0%BE%D0%BD%D0%B8%D0%BA-%D0%BF%D0%BE%D0%BB%D0%B5%D0%B7%D0%BD%D0%B0%D1%8F-%D0%B8%D0%BD%D1%84%D0%BE%D1%80%D0%BC%D0%B0%D1%86%D0%B8%D1%8F/";

        /// <summary>
        /// Sets the status text first and always registers the close cleanup; the periodic and
        /// on-load refreshes are hooked up only when enabled is true.
        /// </summary>
        void ConfigureLauncherContent(bool enabled) {
            ApplyServerContentLanguage();
            Window.Closed += (s, a) => {
                // Setting closed here is what the timer tick, the Loaded handler and
                // QueueProfileChecks test before starting new work.
                closed = true;
                if (serverContentTimer != null) serverContentTimer.Stop();
                // A local copy is cancelled and disposed, so an in-flight refresh sees
                // cancellation even if the field is replaced later.
                var cancellation = serverContentCancellation;
                if (cancellation != null) { cancellation.Cancel(); cancellation.Dispose(); }
            };
            if (!enabled) return;
            // A one-minute interval; each tick skips the refresh once the window has closed.
            serverContentTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            serverContentTimer.Tick += async (s, a) => {
                if (!closed) await RefreshServerContentAsync();
            };
            Window.Loaded += async (s, a) => {
                if (!closed) await RefreshServerContentAsync();
            };
        }

        /// <summary>
        /// Maps serverContentState to one of three localized labels, with Current, Unavailable and
        /// anything else as the third, and colours the dot lighter only for Current; it is internal
        /// so a language switch can call it again.
        /// </summary>
        internal void ApplyServerContentLanguage() {
            var state = serverContentState == ServerContentState.Current ? "АКТУАЛЬНО" :
                serverContentState == ServerContentState.Unavailable ? "НЕТ ДАННЫХ" : "ПРОВЕРКА";
            Find<TextBlock>("ServerState").Text = Locale.T(state);
            Find<TextBlock>("ServerState").ToolTip = Locale.T("Свежая статистика с сайта DrameVex.");
            Find<System.Windows.Shapes.Ellipse>("ServerStateDot").Fill =
                Brush(serverContentState == ServerContentState.Current ? "#8F9694" : "#7C7C7C");
        }

        bool switchingClient;
        Grid downloadProgressTrack;
        Border downloadProgressFill;
        Border downloadProgressShine;
        TranslateTransform downloadProgressShineTransform;
        RectangleGeometry downloadProgressClip;
        double downloadProgressPercent;
        bool downloadProgressActive;
        bool downloadProgressShining;

        /// <summary>
        /// Stores the bar's parts in fields and keeps the fill width and the moving shine in step
        /// with the track size and the window's visibility.
        /// </summary>
        void ConfigureDownloadProgress() {
            downloadProgressTrack = Find<Grid>("DownloadProgressTrack");
            downloadProgressFill = Find<Border>("DownloadProgressFill");
            downloadProgressShine = Find<Border>("DownloadProgressShine");
            // The shine starts 64 units left of the track, fully outside it, which is the same
            // position StopDownloadProgressShine restores.
            downloadProgressShineTransform = new TranslateTransform(-64, 0);
            downloadProgressShine.RenderTransform = downloadProgressShineTransform;
            // The rounded clip is resized with the fill so the shine and fill keep 4-unit corners
            // at any width.
            downloadProgressClip = new RectangleGeometry { RadiusX = 4, RadiusY = 4 };
            downloadProgressFill.Clip = downloadProgressClip;
            downloadProgressFill.SizeChanged += (s, e) =>
                downloadProgressClip.Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
            downloadProgressTrack.SizeChanged += (s, e) => {
                // The shine is stopped before it is restarted, because UpdateDownloadProgressShine
                // returns early while it is already shining and would keep the old track width as
                // the end of the animation.
                SetDownloadProgressWidth(false);
                StopDownloadProgressShine();
                UpdateDownloadProgressShine();
            };
            Window.Loaded += (s, e) => { SetDownloadProgressWidth(false); UpdateDownloadProgressShine(); };
            Window.IsVisibleChanged += (s, e) => { SetDownloadProgressWidth(false); UpdateDownloadProgressShine(); };
            Window.StateChanged += (s, e) => { SetDownloadProgressWidth(false); UpdateDownloadProgressShine(); };
            Window.Closed += (s, e) => SetDownloadProgressActive(false);
        }
        /// <summary>
        /// Clamps the percent to 0–100 (130 becomes 100, −5 becomes 0), mirrors it to the plain
        /// ProgressBar, and animates the fill only when the window is visible and not minimized,
        /// otherwise it jumps straight to the value.
        /// </summary>
        void AnimateDownloadProgress(double percent) {
            downloadProgressPercent = Math.Max(0, Math.Min(100, percent));
            Find<ProgressBar>("Progress").Value = downloadProgressPercent;
            SetDownloadProgressWidth(Window.IsVisible && Window.WindowState != WindowState.Minimized);
            UpdateDownloadProgressShine();
        }
        /// <summary>
        /// Turning activity off snaps the fill to its target width and lets the shine update stop
        /// it.
        /// </summary>
        void SetDownloadProgressActive(bool value) {
            downloadProgressActive = value;
            if (!value) SetDownloadProgressWidth(false);
            UpdateDownloadProgressShine();
        }
        /// <summary>
        /// Width target is the track width times the percent, for example 400 × 25 / 100 = 100.
        /// </summary>
        void SetDownloadProgressWidth(bool animate) {
            var target = downloadProgressTrack.ActualWidth * downloadProgressPercent / 100;
            // Reading Width during a running animation returns the animated value, so a new
            // animation starts from where the bar is drawn now.
            var current = downloadProgressFill.Width;
            // Removing the running animation first lets the local value set on the next line take
            // effect.
            downloadProgressFill.BeginAnimation(FrameworkElement.WidthProperty, null);
            downloadProgressFill.Width = target;
            // Skips animating changes of half a unit or less; the first call also skips, because
            // an unset Width is NaN and the comparison is false.
            if (animate && Math.Abs(target - current) > .5) {
                downloadProgressFill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(
                    current, target, TimeSpan.FromMilliseconds(220)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop
                }, HandoffBehavior.SnapshotAndReplace);
            }
        }
        /// <summary>
        /// The shine runs only while the bar is active, the percent lies strictly between 0 and
        /// 100, the track has width and the window is shown and not minimized; nothing is restarted
        /// unless that state changes.
        /// </summary>
        void UpdateDownloadProgressShine() {
            var active = downloadProgressActive && downloadProgressPercent > 0 && downloadProgressPercent < 100 &&
                downloadProgressTrack.ActualWidth > 0 && Window.IsVisible && Window.WindowState != WindowState.Minimized;
            if (active == downloadProgressShining) return;
            if (!active) {
                StopDownloadProgressShine();
                return;
            }
            downloadProgressShining = true;
            downloadProgressShine.Opacity = .62;
            // Sweeps from −64 to the track's right edge every 2.2 seconds, forever, until it is
            // stopped.
            downloadProgressShineTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                -64, downloadProgressTrack.ActualWidth, TimeSpan.FromSeconds(2.2)
            ) { RepeatBehavior = RepeatBehavior.Forever }, HandoffBehavior.SnapshotAndReplace);
        }
        /// <summary>
        /// Removes the animation, then puts the shine back left of the track and hides it, so the
        /// next start looks the same as the first.
        /// </summary>
        void StopDownloadProgressShine() {
            if (!downloadProgressShining) return;
            downloadProgressShining = false;
            downloadProgressShineTransform.BeginAnimation(TranslateTransform.XProperty, null);
            downloadProgressShineTransform.X = -64;
            downloadProgressShine.Opacity = 0;
        }
        internal Func<string, bool> ConfirmErrorReport;
        internal Action<string, bool> OpenErrorSupport;
        internal Action<string> NotifyGameRunning;
        bool reportingError;
        const string UpdateErrorText = "У пользователя ошибка (";
        /// <summary>
        /// Error message shown to the user, with a second line naming the failing file when the
        /// update service has file details for the error.
        /// </summary>
        internal static string UpdateErrorMessage(Exception error) {
            var details = UpdateService.FailureDetails(error);
            return error.Message + (details == null ? "" : "\n" +
                Locale.T("Файл: ") + details.Path);
        }

        /// <summary>
        /// Builds a report of at most 2000 characters: a header holding the error message, the
        /// updater version and the operation, an autologin summary if one is attached, one line per
        /// exception in the inner chain, file diagnostics if they fit, and the full stack text.
        /// </summary>
        internal static string BuildErrorReport(Exception error, string operation) {
            var text = new StringBuilder();
            text.AppendLine("Апдейтер: " + SelfUpdateService.CurrentVersion.ToString(3));
            text.AppendLine("Операция: " + operation);
            var auto = error.Data[AutoLogin.SummaryKey] as string;
            if (!string.IsNullOrEmpty(auto)) text.AppendLine("Автологин: " + auto);
            // Walks the InnerException chain so every wrapped cause is listed with its type and
            // HResult in eight hex digits.
            for (var current = error; current != null; current = current.InnerException) {
                var line = current.GetType().FullName + " HResult=0x" +
                    current.HResult.ToString("X8", CultureInfo.InvariantCulture);
                var win32 = current as Win32Exception;
                if (win32 != null) line += " Win32Error=" + win32.NativeErrorCode;
                else if ((current.HResult & unchecked((int)0xFFFF0000)) ==
                    unchecked((int)0x80070000)) line += " Win32Error=" + (current.HResult & 0xFFFF);
                text.AppendLine(line);
            }
            var details = UpdateService.FailureDetails(error);
            if (details != null) {
                // The file diagnostics are added inline only if the report stays under 2000
                // characters with the prefix counted; otherwise a note says they follow in
                // separate messages, which BuildErrorReports produces.
                if (UpdateErrorText.Length + (")\n\n".Length) + text.Length + details.Text.Length < 2000)
                    text.Append(details.Text);
                else text.AppendLine("Полная диагностика файлов отправлена в следующих сообщениях.");
            }
            const int max = 2000;
            // Room left for the message inside the prefix, capped at 800 and never below 0; for
            // example, if 300 characters are left, a 500-character message becomes its first 299
            // characters plus "…".
            var availableMessage = Math.Max(0, Math.Min(800, max - UpdateErrorText.Length -
                (")\n\n".Length) - text.Length - 1));
            var message = error.Message;
            if (message.Length > availableMessage)
                message = availableMessage == 0 ? "" : message.Substring(0, availableMessage - 1) + "…";
            text.Insert(0, UpdateErrorText + message + ")\n\n");
            text.AppendLine(error.ToString());
            // Last limit: a longer result is cut to 1999 characters plus "…", so the report is
            // never longer than 2000.
            return text.Length <= max ? text.ToString() : text.ToString(0, max - 1) + "…";
        }

        /// <summary>
        /// Returns the main report, then, only when the file diagnostics did not fit inline, extra
        /// numbered parts that each stay within 2000 characters including their header.
        /// </summary>
        internal static List<string> BuildErrorReports(Exception error, string operation) {
            var first = BuildErrorReport(error, operation);
            var reports = new List<string> { first };
            var details = UpdateService.FailureDetails(error);
            if (details == null || first.Contains(details.Text)) return reports;
            const int max = 2000;
            var index = 0;
            // Each window holds as much text as fits after the header; a window that does not
            // reach the end is shortened to end after its last newline, so lines are not split
            // across parts.
            for (var part = 1; index < details.Text.Length; part++) {
                var header = "Диагностика файлов (часть " + part + "):\n";
                var count = Math.Min(max - header.Length, details.Text.Length - index);
                if (index + count < details.Text.Length) {
                    // Searches backward over the window's own range only; with no newline it
                    // returns −1 and the full window is kept.
                    var boundary = details.Text.LastIndexOf('\n', index + count - 1, count);
                    if (boundary >= index) count = boundary - index + 1;
                    // One character less if the cut would fall after a high surrogate, so the
                    // surrogate pair stays together in the next part.
                    if (char.IsHighSurrogate(details.Text[index + count - 1])) count--;
                }
                reports.Add(header + details.Text.Substring(index, count));
                index += count;
            }
            return reports;
        }

        internal async Task ShowUpdaterErrorAsync(Exception error, string operation, string diagnostic = null) {
            FileLog.Write("updater/" + operation, diagnostic ?? error.ToString());
            // The log line is written in every case; consent, the report through the support
            // chat and its outcome are ReportErrorAsync's.
            await ReportErrorAsync(error, operation, diagnostic);
        }

        /// <summary>
        /// True when the saved manifest source is recognised as the self-hosted source URL.
        /// </summary>
        bool IsGitHubSource { get { return SelfHostedSource.IsSourceUrl(settings.ManifestSource); } }
        string GitHubSource() { return EmbeddedUpdateSource.Url; }

        UpdaterConfig GitHubConfig() {
            return ConfigStore.Load();
        }

        /// <summary>
        /// Modal admin dialog for publishing from the client or publication folder to the GitHub
        /// release configured in the embedded config; if that config cannot be loaded, a notice is
        /// shown and no dialog opens.
        /// </summary>
        void ShowGitHubAdminLegacy() {
            UpdaterConfig config;
            try {
                config = GitHubConfig();
            } catch (Exception error) {
                Notice(error.Message);
                return;
            }
            StackPanel panel;
            var dialog = Dialog(Locale.T("Панель администратора"), 700, out panel);
            // Keeps the tall dialog within the screen work area, leaving 40 units spare; the
            // ScrollViewer set at the end handles the overflow.
            dialog.MaxHeight = SystemParameters.WorkArea.Height - 40;
                if (!ClientProfiles.Active.IsUe5) {
                    Description(panel, Locale.T("Файлы публикуются из папки апдейтера: ") + clientFolder);
                }
            var repository = Field(panel, "GitHub repository", config.Repository);
            var tag = Field(panel, "Release tag", config.ReleaseTag);
            // Repository and tag are shown but not editable, since they come from the embedded
            // source.
            repository.IsReadOnly = true;
            tag.IsReadOnly = true;
            Description(panel, Locale.T("Источник GitHub встроен в апдейтер. Для его изменения нужна новая сборка."));
            TextBox sourceDirectory = null;
            Button chooser = null;
            if (ClientProfiles.Active.IsUe5) {
                // UE5 only: the publication folder field starts from the saved PublicationFolder,
                // or the client folder when none is saved.
                sourceDirectory = Field(panel, Locale.T("Папка для публикации"),
                    string.IsNullOrEmpty(settings.PublicationFolder) ? clientFolder : settings.PublicationFolder);
                sourceDirectory.Name = "PublicationSourceDirectory";
                chooser = new Button { Name = "ChoosePublicationDirectory",
                    Content = Locale.T("Выбрать папку…"), Margin = new Thickness(0, 0, 0, 12) };
                panel.Children.Add(chooser);
                Description(panel, Locale.T("Выберите готовый клиент UE5 с LegacyProd.exe в корне. Файлы будут загружены прямо из этой папки."));
                chooser.Click += (s, a) => {
                    var selected = ChooseFolder(Locale.T("Выберите папку клиента UE5"));
                    if (selected != null) sourceDirectory.Text = selected;
                };
            }
            // Resolves the folder to publish and requires the active profile's executable in it;
            // when choose is true and the file is missing, the user may pick another folder, which
            // is saved and applied, and the check runs again; otherwise a missing folder or
            // executable throws.
            Func<bool, string> readDirectory = choose => {
                while (true) {
                    // A UE5 client is published from the folder chosen in this dialog.
                    var root = sourceDirectory != null ? ownerFolder : clientFolder;
                    if (!Directory.Exists(root))
                        throw new DirectoryNotFoundException(Locale.T("Папка не найдена:\n") + root);
                    var exe = Path.Combine(root, ClientProfiles.Active.Executable);
                    if (File.Exists(exe)) return root;
                    if (choose) {
                        var folder = ChooseFolder(Locale.T("Выберите папку клиента UE5"));
                        if (folder != null) {
                            // The picked folder becomes both the client folder and the saved
                            // publication folder, and ConfigureUpdatePackage is rerun before the
                            // loop checks the folder again.
                            clientFolder = folder;
                            settings.PublicationFolder = folder;
                            storage.Save(settings, accounts);
                            ConfigureUpdatePackage();
                            continue;
                        }
                    }
                    throw new FileNotFoundException(Locale.T("В папке не найден ") + ClientProfiles.Active.Executable);
                }
            };
            var extensions = Field(panel, Locale.T("Не публиковать расширения · через запятую"), config.ExcludedExtensions);
            var directories = Field(panel, Locale.T("Игнорируемые папки · через запятую"), config.ExcludedDirectories);
            Description(panel, Locale.T("Существующие .ini сохраняются. Отсутствующие .ini скачиваются из опубликованных шаблонов, в том числе при полной проверке."));
            var delete = new CheckBox { Content = Locale.T("Удалить файлы из клиента игры?"), IsChecked = false, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(delete);
            Description(panel, Locale.T("Удаление касается ранее опубликованных файлов, которых больше нет в этой папке. Перед публикацией появится их список. Игнорируемые папки и защищённые .ini сохраняются."));
            panel.Children.Add(new TextBlock { Text = Locale.T("GitHub token · Contents: Read and write · на диск не сохраняется"), FontSize = 12, Margin = new Thickness(0, 0, 0, 7) });
            var token = new PasswordBox();
            panel.Children.Add(token);
            var publicationMode = new TextBlock { Name = "PublicationMode", Text = Locale.T("Режим: быстрое обновление по размеру и дате"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publicationMode);
            var status = new TextBlock { Text = Locale.T("Готово к публикации"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 12) };
            panel.Children.Add(status);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(actions);
            var save = new Button { Content = Locale.T("Сохранить"), Margin = new Thickness(0, 0, 12, 0) };
            actions.Children.Add(save);
            var changedFiles = new Button { Name = "PublishChangedFiles", Content = Locale.T("Обновить только изменённые файлы"), Style = (Style)Application.Current.FindResource("Primary") };
            actions.Children.Add(changedFiles);
            var cancel = new Button { Content = Locale.T("Отменить"), Visibility = Visibility.Collapsed, Margin = new Thickness(12, 0, 0, 0) };
            actions.Children.Add(cancel);
            Description(panel, Locale.T("Быстрый режим сравнивает размер и дату файла. Для изменений с сохранённой датой используйте полную проверку."));
            var publishAll = new Button { Name = "PublishFullFiles", Content = Locale.T("Полная проверка и публикация"), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publishAll);
            Description(panel, Locale.T("Полная публикация проверяет все файлы по SHA-256."));
            var selectedFiles = new Button { Name = "PublishSelectedFiles", Content = Locale.T("Опубликовать выбранные файлы"), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(selectedFiles);
            Description(panel, Locale.T("Публикуются только выбранные файлы, без полной проверки клиента."));
            var publishUpdater = new Button {
                Content = Locale.T("Опубликовать этот апдейтер") + " · " + SelfUpdateService.CurrentVersion.ToString(3),
                Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publishUpdater);
            // Controls disabled while a publish runs; the Cancel button is not in this list, so it
            // stays usable.
            var publicationControls = new List<Control> { repository, tag, extensions, directories, delete, token, save, publishAll, changedFiles, selectedFiles, publishUpdater };
            if (sourceDirectory != null) { publicationControls.Add(sourceDirectory); publicationControls.Add(chooser); }
            string operation = null;
            // Reads the current fields into a new config; repository and tag are trimmed, the
            // exclusion lists are kept as typed.
            Func<UpdaterConfig> read = () => new UpdaterConfig { Repository = repository.Text.Trim(), ReleaseTag = tag.Text.Trim(), ExcludedExtensions = extensions.Text, ExcludedDirectories = directories.Text };
            Action<UpdaterConfig> persist = value => ConfigStore.Save(value);
            save.Click += (s, a) => {
                try {
                    persist(read());
                    operation = "settings.save";
                    status.Text = Locale.T("Настройки сохранены");
                } catch (Exception error) {
                    status.Text = Locale.T("Сохранить не удалось:\n") + error.Message;
                    ShowUpdaterErrorAsync(error, "settings.save");
                }
            };
            // Cancelling only signals the token; the running publish ends with
            // OperationCanceledException, and the button stays disabled until the finally block
            // resets it.
            cancel.Click += (s, a) => { if (cancellation != null) cancellation.Cancel(); cancel.IsEnabled = false; cancel.Content = Locale.T("Отменяется…"); };
            // While a publish holds a cancellation source, closing the dialog requests
            // cancellation and keeps the dialog open, so the publish can stop before its controls
            // go away.
            dialog.Closing += (s, a) => { if (cancellation != null && operation != "settings.save") { cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); a.Cancel = true; } };
            // Shared publish path: specificFiles limits publishing to those names (null means the
            // whole folder), and skipIntegrity chooses the quick size-and-date comparison instead
            // of a full hash check.
            Func<string[], bool, Task> publishFiles = async (specificFiles, skipIntegrity) => {
                try {
                    operation = "github.publish";
                    var selectedConfig = read();
                    // The settings are saved before publishing, so they are kept even if the
                    // publish later fails.
                    persist(selectedConfig);
                    if (sourceDirectory != null) {
                        settings.PublicationFolder = sourceDirectory.Text.Trim();
                        storage.Save(settings, accounts);
                    }
                    var readyDirectory = readDirectory(true);
                    if (ClientProfiles.Active.IsUe5 &&
                        new FileManifestBuilder(readyDirectory).GetFilesModifiedSinceLastLauncher().Count == 0) {
                        throw new FileNotFoundException(Locale.T("В папке не найден ") + ClientProfiles.Active.Executable);
                    }
                    // Deletions are previewed first, and the bar fills only up to 20% during the
                    // preview, for example 50 of 200 files gives 5%, with 0 total showing 0; if
                    // the user declines, the method returns before anything is published.
                    if (delete.IsChecked == true) {
                        var deleted = new UpdatePublisher(selectedConfig.Repository, selectedConfig.ReleaseTag,
                            selectedConfig.ExcludedExtensions, selectedConfig.ExcludedDirectories,
                            (done, total, file) => Window.Dispatcher.Invoke(() => { Find<ProgressBar>("Progress").IsIndeterminate = false; AnimateDownloadProgress(total == 0 ? 0 : Math.Min(20d, done * 20d / total)); status.Text = Locale.T("проверка удалений: ") + Path.GetFileName(file) + " · " + done + " / " + total; }), (text, style) => Window.Dispatcher.Invoke(() => status.Text = text), token.Password.Trim()).PreviewDeleted(readyDirectory);
                        if (deleted.Count == 0) MessageBox.Show(Locale.T("Обновление окончено. Файлов для удаления нет."));
                        else {
                            // The confirmation lists at most 20 names; with 25 files it shows 20
                            // and then a line about the other 5.
                            var names = string.Join("\n", deleted.Take(20));
                            if (deleted.Count > 20) names += "\n" + Locale.T("и ещё ") + (deleted.Count - 20) + Locale.T(" файлов");
                            var confirmed = Locale.Confirm(Locale.T("Удалить ") + deleted.Count + Locale.T(" файлов из клиента игры?\n\n") + names);
                            if (!confirmed) {
                                Notice(Locale.T("Обновление отменено. Файлы не удалены."));
                                return;
                            }
                        }
                    }
                    HideUpdaterFileDetails();
                    SetNativeFileProgress(status, null);
                    SetPublicationProgress(status, null, specificFiles, skipIntegrity);
                    cancel.Foreground = Brush("#ff6b6b");
                    cancel.BorderBrush = Brush("#ff6b6b");
                    foreach (var control in publicationControls) control.IsEnabled = control == cancel;
                    cancel.Visibility = Visibility.Visible;
                    // A new source is stored in the shared field; the Closing handler uses it to
                    // tell that a publish is in progress.
                    cancellation = new CancellationTokenSource();
                    operation = "github.publish";
                    PublicationResult result;
                    try {
                        // Progress and status callbacks go through Dispatcher.Invoke because they
                        // update controls and may be called off the UI thread.
                        result = await new UpdatePublisher(selectedConfig.Repository, selectedConfig.ReleaseTag,
                            selectedConfig.ExcludedExtensions, selectedConfig.ExcludedDirectories,
                            (done, total, file) => Window.Dispatcher.Invoke(() => SetPublicationProgress(
                                status, new ReleaseProgressInfo { Done = done, Total = total, File = file,
                                    Rate = 0, Eta = TimeSpan.Zero }, specificFiles, skipIntegrity)),
                            (text, style) => Window.Dispatcher.Invoke(() => status.Text = text),
                            token.Password.Trim()).PublishAsync(readyDirectory, delete.IsChecked == true,
                            specificFiles, skipIntegrity, cancellation.Token);
                        status.Text = Locale.T("Обновление завершено. Опубликовано: ") + result.Count;
                    } finally {
                        // Runs on success, failure and cancellation alike: it re-enables the
                        // controls, clears the source so closing is allowed again, and resets the
                        // Cancel button.
                        foreach (var control in publicationControls) control.IsEnabled = true;
                        cancellation = null; cancel.IsEnabled = true; cancel.Content = Locale.T("Отменить"); cancel.Visibility = Visibility.Collapsed;
                        operation = null;
                    }
                } catch (OperationCanceledException) {
                    status.Text = Locale.T("Публикация отменена");
                } catch (Exception error) {
                    // A failure is logged, the file details and message are shown, and then it is
                    // sent to the error reporting flow under the current operation name.
                    FileLog.Write("github-dashboard", error.ToString());
                    ShowUpdaterFileDetails(error);
                    SetNativeFileProgress(status, null);
                    status.Text = Locale.T("Ошибка:\n") + error.Message;
                    MessageBox.Show(Locale.T("Ошибка:\n") + error.Message);
                    await ShowUpdaterErrorAsync(error, operation ?? "github.publish");
                }
            };
            // The full check hashes every file; "changed files" uses the same path with
            // skipIntegrity on.
            publishAll.Click += async (s, a) => await publishFiles(null, false);
            changedFiles.Click += async (s, a) => await publishFiles(null, true);
            // Publishes only the launcher, updater and client executables; the integrity check is
            // skipped only for UE5 profiles.
            selectedFiles.Click += async (s, a) => await publishFiles(new[] { ProductManifestPolicy.L2LauncherName, UpdaterIdentity.ExecutableName, ClientProfiles.Active.Executable },
                ClientProfiles.Active.IsUe5);
            publishUpdater.Click += async (s, a) => {
                if (ClientProfiles.Active.IsUe5) {
                    MessageBox.Show(Locale.T("Update LegacyLauncher in the GitHub repository configured on the server."));
                    return;
                }
                // Outside UE5, publishes only the running updater executable, by file name, with
                // the quick check.
                await publishFiles(new[] { Path.GetFileName(UpdaterSelfExecutable) }, true);
            };
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.ShowDialog();
            // ShowDialog blocks until the dialog closes; the token box is cleared afterwards so
            // the password does not stay in the control.
            token.Clear();
        }
    }
}
