using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Brinevan {
    public sealed partial class Launcher {
        internal void SetStatus(string title, string detail, double percent, string remaining = null) {
            UpdatePlayReadiness();
            Find<TextBlock>("StatusTitle").Text = title;
            Find<TextBlock>("StatusDetail").Text = detail;
            AnimateDownloadProgress(percent);
            // Zero or negative percent shows a dash instead of "0%". Other values are rounded to
            // whole numbers, so 42.6 shows "43%".
            Find<TextBlock>("Percent").Text = percent <= 0 ? "—" : percent.ToString("0") + "%";
            // With no remaining-time text, the footer shows a login hint. UE5 clients get a
            // different hint because their login happens in the game window.
            Find<TextBlock>("FooterStatus").Text = remaining ?? Locale.T(ClientProfiles.Active.IsUe5 ? "Вход в аккаунт — в окне игры" : "Для автоматического входа выберите сохранённый аккаунт");
            // The footer text is dimmer when it shows the hint and brighter when it shows
            // remaining time.
            Find<TextBlock>("FooterStatus").Foreground = Brush(remaining == null ? "#7F8081" : "#B3B3B4");
        }
        void UpdateSettingsStatus() {
            // While the launcher installs its own update, the status it shows is left alone.
            if (selfInstalling) return;
            // Branch order sets priority. An interrupted update outranks a running check, and a
            // running check outranks the stored availability result.
            if (settings.UpdateIncomplete && IsGitHubSource) {
                SetStatus(Locale.T("Обновление не завершено"), Locale.T("Можно продолжить с сохранённого места"), 0, null);
            } else if (settings.UpdateIncomplete) {
                SetStatus(Locale.T("Завершите обновление"), Locale.T("Нужна повторная проверка перед запуском игры"), 0, null);
            } else if (checkingVersion) {
                SetStatus(Locale.T("Проверка обновлений..."), Locale.T("Получаем список файлов"), 0, null);
            } else if (IsGitHubSource && availability == TalroNo.UpdateAvailability.Outdated) {
                SetStatus(Locale.T("Клиент игры устарел"), Locale.T("Требуется обновление"), 0, null);
            } else if (IsGitHubSource && versionCheckFailed) {
                SetStatus(Locale.T("Не удалось проверить обновления"), Locale.T("Проверьте подключение и нажмите «Обновить клиент»"), 0, null);
            } else if (IsGitHubSource && availability == TalroNo.UpdateAvailability.Current) {
                SetStatus(Locale.T("Клиент актуален"), Locale.T("Можно запускать игру"), 0, null);
            } else if (IsGitHubSource) {
                SetStatus(Locale.T("Версия клиента не проверена"), Locale.T("Нажмите «Обновить клиент» для первой проверки"), 0, null);
            } else if (string.IsNullOrEmpty(settings.ManifestSource)) {
                SetStatus(Locale.T("Обновление клиента"), Locale.T("Источник обновлений пока не подключён"), 0, null);
            } else {
                SetStatus(Locale.T("Обновление клиента"), Locale.T("Нажмите «Проверить файлы»"), 0, null);
            }
        }
        void RefreshAccounts() {
            // The list is rebuilt from scratch on every call. Selecting an account calls this
            // method again to redraw the highlight.
            var panel = Find<StackPanel>("Accounts"); panel.Children.Clear();
            // UE5 clients have no saved accounts here. The panel shows client info and returns
            // before any rows are built.
            if (ClientProfiles.Active.IsUe5) {
                Find<StackPanel>("EmptyAccounts").Visibility = Visibility.Collapsed;
                Find<StackPanel>("Ue5ClientInfo").Visibility = Visibility.Visible;
                Find<Button>("AddAccount").Visibility = Visibility.Collapsed;
                Find<Border>("AccountCountBadge").Visibility = Visibility.Collapsed;
                Find<TextBlock>("AccountHeading").Text = "Legacy on UE5";
                Find<TextBlock>("PlayDetail").Text = Locale.T("Запустить UE5");
                Find<TextBlock>("PlayDetail").ToolTip = null;
                return;
            }
            Find<StackPanel>("Ue5ClientInfo").Visibility = Visibility.Collapsed;
            Find<Button>("AddAccount").Visibility = Visibility.Visible;
            // New accounts cannot be added without the encrypted vault.
            Find<Button>("AddAccount").IsEnabled = vaultAvailable;
            Find<Border>("AccountCountBadge").Visibility = Visibility.Visible;
            Find<TextBlock>("AccountHeading").Text = Locale.T("Мои аккаунты");
            Find<StackPanel>("EmptyAccounts").Visibility = accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The count is padded to two digits, so 3 shows as "03".
            Find<TextBlock>("AccountCount").Text = accounts.Count.ToString("00");
            foreach (var account in accounts) {
                var selected = account.Id == settings.SelectedAccount;
                var row = new Grid { Height = 68, Margin = new Thickness(0, 0, 0, 10) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                var labels = new Grid();
                labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
                labels.ColumnDefinitions.Add(new ColumnDefinition());
                var icon = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Background = Brush(selected ? "#4A333534" : "#302A2B2B"), BorderBrush = Brush(selected ? "#66838886" : "#3A636464"),
                    BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 8,0 A 4,4 0 1 1 8,8 A 4,4 0 1 1 8,0 M 0,18 C 0,8 16,8 16,18 Z"), Width = 14, Height = 16,
                    Stretch = Stretch.Uniform, Fill = Brush(selected ? "#D7D9D8" : "#A6A6A6") } };
                labels.Children.Add(icon);
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = account.Label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("#EBEBEB"), TextTrimming = TextTrimming.CharacterEllipsis });
                text.Children.Add(new TextBlock { Text = account.Login, FontSize = 11, Foreground = Brush("#9A9B9B"), Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(text, 1); labels.Children.Add(text);
                var select = new Button { Content = labels, Style = (Style)Application.Current.FindResource("FooterAction"),
                    Padding = new Thickness(12, 10, 4, 10), Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
                // The selection is saved before the list is redrawn. A save failure is shown in
                // the status line.
                select.Click += delegate { try { settings.SelectedAccount = account.Id; storage.SaveSettings(settings); RefreshAccounts(); } catch (Exception e) { SetStatus(Locale.T("Не удалось сохранить выбор"), e.Message, 0); } };
                row.Children.Add(select);
                var edit = new Button { Content = "⋯", Style = (Style)Application.Current.FindResource("FooterAction"), Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0), Foreground = Brush("#A6A8A7"), Padding = new Thickness(4), FontSize = 22, VerticalAlignment = VerticalAlignment.Center, ToolTip = Locale.T("Изменить аккаунт") };
                edit.Click += delegate { EditAccount(account); };
                Grid.SetColumn(edit, 1); row.Children.Add(edit);
                panel.Children.Add(row);
                // The highlight sits behind both columns with hit testing off, so clicks reach the
                // select and edit buttons above it.
                var highlight = new Border { CornerRadius = new CornerRadius(10), Background = Brush(selected ? "#54323534" : "#48242424"),
                    BorderBrush = Brush(selected ? "#6B737876" : "#455C5D5C"), BorderThickness = new Thickness(1), IsHitTestVisible = false };
                if (selected) {
                    highlight.Child = new Border { Width = 3, Background = Brush("#8C9490"), CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(0, 9, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
                }
                Grid.SetColumnSpan(highlight, 2);
                // A negative Z index draws the highlight under the buttons even though it is added
                // after them.
                Panel.SetZIndex(highlight, -1);
                row.Children.Add(highlight);
            }
            // If the saved selection matches no stored account, the Play button falls back to the
            // generic launch text.
            var selectedAccount = accounts.FirstOrDefault(a => a.Id == settings.SelectedAccount);
            Find<TextBlock>("PlayDetail").Text = selectedAccount == null ? Locale.T("Запустить Lineage II") : selectedAccount.Login;
            Find<TextBlock>("PlayDetail").ToolTip = selectedAccount == null ? null : selectedAccount.Login;
        }
        /// <summary>
        /// Accepts "#RRGGBB" and "#AARRGGBB" strings. The two leading hex digits of an eight-digit
        /// value are alpha.
        /// </summary>
        static Brush Brush(string color) { return (Brush)new BrushConverter().ConvertFromString(color); }

        /// <summary>
        /// Builds a borderless modal owned by the main window. Callers add their controls to the
        /// returned body panel.
        /// </summary>
        Window Dialog(string title, double width, out StackPanel body) {
            var dialog = new Window { Title = title + " — L2CHILL", Owner = Window, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None,
                Style = (Style)Application.Current.FindResource("DialogShell"), ShowInTaskbar = false };
            // The 48-pixel caption area lets the custom dialog be dragged like a title bar.
            System.Windows.Shell.WindowChrome.SetWindowChrome(dialog, new System.Windows.Shell.WindowChrome { CaptionHeight = 48,
                ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(14), UseAeroCaptionButtons = false });
            // WPF does not handle SystemCommands on its own. Without this binding the dialog's
            // close button would do nothing.
            dialog.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, delegate { dialog.Close(); }));
            body = new StackPanel { Margin = new Thickness(28, 8, 28, 28) }; dialog.Content = body;
            body.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
            dialog.PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) dialog.Close(); };
            return dialog;
        }
        static void Description(Panel parent, string text) { parent.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brush("#A4A5A5"), Margin = new Thickness(0, 2, 0, 18), LineHeight = 21 }); }
        static TextBox Field(Panel parent, string label, string value) {
            parent.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Brush("#C1C1C2"), Margin = new Thickness(0, 14, 0, 7) });
            var box = new TextBox { Text = value ?? "" }; parent.Children.Add(box); return box;
        }
        void EditAccount(Account original) {
            // Accounts are only edited while the encrypted vault is available.
            if (!vaultAvailable) return;
            StackPanel body; var dialog = Dialog(original == null ? Locale.T("Новый аккаунт") : Locale.T("Изменить аккаунт"), 450, out body);
            Description(body, Locale.T("Дайте аккаунту понятное имя. Данные сохраняются только на этом компьютере в зашифрованном виде."));
            // The length limits are 48 for the label, 128 for the login and 256 for the password.
            var label = Field(body, Locale.T("Название"), original == null ? "" : original.Label); label.MaxLength = 48;
            var login = Field(body, Locale.T("Логин"), original == null ? "" : original.Login); login.MaxLength = 128;
            body.Children.Add(new TextBlock { Text = Locale.T("Пароль"), FontSize = 12, Foreground = Brush("#C1C1C2"), Margin = new Thickness(0, 14, 0, 7) });
            var password = new PasswordBox { Password = original == null ? "" : original.Password, MaxLength = 256 }; body.Children.Add(password);
            var error = new TextBlock { Foreground = Brush("#CDC9C8"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), FontSize = 12 };
            body.Children.Add(error);
            var save = new Button { Content = Locale.T("Сохранить аккаунт"), Style = (Style)Application.Current.FindResource("Primary"), Margin = new Thickness(0, 15, 0, 0), IsDefault = true }; body.Children.Add(save);
            save.Click += delegate {
                // Label and login must contain non-whitespace text. The password only has to be
                // non-empty, so spaces alone are accepted.
                if (string.IsNullOrWhiteSpace(label.Text) || string.IsNullOrWhiteSpace(login.Text) || password.Password.Length == 0) {
                    error.Text = Locale.T("Заполните название, логин и пароль."); return;
                }
                // An edit keeps the existing Id so the selection still matches. A new account gets
                // a 32-hex-digit Guid. The password is stored untrimmed.
                var replacement = new Account { Id = original == null ? Guid.NewGuid().ToString("N") : original.Id, Label = label.Text.Trim(), Login = login.Text.Trim(), Password = password.Password };
                // The account is replaced by Id. An edited account therefore moves to the end of
                // the list.
                var next = accounts.Where(a => a.Id != replacement.Id).ToList(); next.Add(replacement);
                // Accounts are written before the in-memory list is swapped. If the write throws,
                // the list stays as it was and the dialog stays open with the error.
                try { storage.SaveAccounts(next); accounts = next; settings.SelectedAccount = replacement.Id; storage.SaveSettings(settings); RefreshAccounts(); password.Clear(); dialog.Close(); }
                catch (Exception e) { error.Text = Locale.T("Не удалось сохранить: ") + e.Message; }
            };
            if (original != null) {
                var delete = new Button { Content = Locale.T("Удалить аккаунт"), Style = (Style)Application.Current.FindResource("Danger"), Margin = new Thickness(0, 8, 0, 0) }; body.Children.Add(delete);
                delete.Click += delegate {
                    if (MessageBox.Show(dialog, Locale.T("Удалить сохранённый аккаунт «") + original.Label + "»?", "L2CHILL", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    // Deleting does not change SelectedAccount. If the deleted account was
                    // selected, the redraw falls back to the generic Play text.
                    try { var remaining = accounts.Where(a => a.Id != original.Id).ToList(); storage.SaveAccounts(remaining); accounts = remaining; RefreshAccounts(); dialog.Close(); }
                    catch (Exception e) { error.Text = e.Message; }
                };
            }
            // The password box is cleared again after the dialog returns. This also covers closing
            // by Escape or the close button.
            dialog.Loaded += delegate { label.Focus(); }; dialog.ShowDialog(); password.Clear();
        }

        internal static bool IsAdminShortcut(Key key, ModifierKeys modifiers) {
            // The modifiers must be exactly Alt+Shift. Adding Ctrl does not match.
            return key == Key.Q && modifiers == (ModifierKeys.Alt | ModifierKeys.Shift);
        }

        internal void OpenAdmin() {
            // The admin panel is ignored while switching clients, while an update runs, or while a
            // login is in progress.
            if (switchingClient || busy || loginCancellation != null) return;
            ShowGitHubAdmin();
        }

        void SetBusy(bool value) {
            busy = value; Find<Button>("Play").IsEnabled = Find<Button>("SettingsTop").IsEnabled = Find<Button>("LanguageButton").IsEnabled = !value;
            Find<Button>("ClientSelector").IsEnabled = !value;
            // While busy the button reads as cancel. Otherwise it offers resume or update for the
            // GitHub source, or shows the pending file count, for example "Обновить (3)".
            Find<Button>("CheckFiles").Content = value ? Locale.T("Отменить")
                : (IsGitHubSource ? (settings.UpdateIncomplete ? Locale.T("Докачать клиент") : Locale.T("Обновить клиент")) : (plan != null && plan.Pending.Count > 0 ? Locale.T("Обновить (") + plan.Pending.Count + ")" : Locale.T("Проверить файлы")));
            // Update actions also stay disabled during a login or a self-install, not only while
            // busy.
            SetUpdateActionsEnabled(!value && loginCancellation == null && !selfInstalling); SetDownloadProgressActive(value);
        }

        async Task Update(bool fullCheck = false) {
            busy = true; SetBusy(true);
            // Any failure sets the error status and then opens settings on the dispatcher, unless
            // the window has closed. The finally block clears busy even after the early return.
            try {
                var http = Http(); var cache = new ManifestCache(storage).Load();
                RestoreClosedGame();
                if (IsGitHubSource) {
                    var updater = new TalroNo.UpdateService();
                    var client = ClientProfiles.Active;
                    var result = await updater.RunAsync(new L2ChillUpdateOptions { UpdateUrl = settings.ManifestSource, UpdateToken = settings.ManifestToken,
                        ClientProfile = client, InstallRoot = storage.Folder, CheckOnly = false,
                        CacheRoot = Path.Combine(client.ProfileStorage(storage.Folder), ".updatecache"), WorkerMode = false,
                        Integrity = new UpdatePlanSigner(), ExpectedPublicKey = UpdatePlanSigner.ProductionPublicKey }, UpdaterLog, SetStatus, http, cancelCurrent.Token);
                    // An outdated result installs a launcher update. It runs with
                    // CancellationToken.None, so cancelling the current operation does not stop
                    // it.
                    if (result == TalroNo.UpdateAvailability.Outdated)
                        await InstallSelfForClientUpdate(http, CancellationToken.None);
                    return;
                }
                plan = await new ManifestClient(http).LoadAndPlan(settings.ManifestSource, settings.ManifestToken, storage.Folder, cache, fullCheck, cancelCurrent.Token, SetStatus);
                // The cached revision is saved only once nothing is pending, so a pending file of the same size is hashed again.
                if (plan.Pending.Count == 0) { cache.Revision = plan.Manifest.Revision; storage.SaveManifest(cache); }
                if (plan.Pending.Count > 0) SetStatus(Locale.T("Доступны обновления"), Locale.T("Готово обновить файлов: ") + plan.Pending.Count, 0);
                else SetStatus(Locale.T("Клиент актуален"), Locale.T("Игру можно запускать"), 100);
            } catch (Exception e) { SetStatus(Locale.T("Не удалось проверить обновления"), e.Message, 0); Window.Dispatcher.BeginInvoke(new Action(delegate { if (!closed) OpenSettings(); })); }
            finally { busy = false; SetBusy(false); }
        }

        async Task Play() {
            string selectedLogin = null, currentLogin = null;
            var activeClient = ClientProfiles.Active;
            var gatewayToken = settings.ManifestToken;
            PreparedWorldList snapshotBeforeLogin = null;
            var worldAllow = new Uri(L2ChillHardLaunch.DefaultGateway).GetLeftPart(UriPartial.Authority) + "/api/worlds/allow";
            ProxyInstance proxy = null;
            Account play = null;
            bool deadlineStarted = false;
            try {
                if (!activeClient.IsUe5) {
                    // A running client blocks launch. Each Process object holds a handle, so all
                    // of them are disposed.
                    var probe = Process.GetProcessesByName(activeClient.ExecutableName);
                    var blocked = probe.Length > 0;
                    foreach (var p in probe) { p.Dispose(); }
                    if (blocked) { ShowPlayBlocked(Locale.T("Закройте открытый клиент игры")); return; }
                    play = accounts.FirstOrDefault(a => a.Id == settings.SelectedAccount);
                    if (play == null) { ShowPlayBlocked(Locale.T("Выберите сохранённый аккаунт")); return; }
                    selectedLogin = play.Login;
                    currentLogin = storage.LoadSettings().SelectedAccount;
                }
                // This guard stops a second launch while an update or login is running.
                if (busy || loginCancellation != null) return;
                if (plan == null || plan.Pending.Count > 0) await Update(false);
                // After updating, a missing plan or files still pending end the launch without
                // starting the game.
                if (plan == null || plan.Pending.Count > 0) return;
                if (IsGitHubSource) {
                    // GitHub-source launches need a login window that was prepared earlier and
                    // still exists.
                    if (!User32NativeMethods.IsWindow(loginWindowHandle)) {
                        pendingLaunchOutcome = null; ShowPlayBlocked(Locale.T("Сначала подготовьте вход"));
                        return;
                    }
                    Find<DockPanel>("Settings").Visibility = settings.UpdateIncomplete ? Visibility.Visible : Visibility.Collapsed;
                    Find<DockPanel>("Details").Visibility = Visibility.Collapsed;
                    Find<DockPanel>("Admin").Visibility = Visibility.Collapsed;
                    Find<Button>("CloseSettings").Visibility = Visibility.Visible;
                    UpdateSettingsStatus();
                    var handle = loginWindowHandle;
                    DetachLoginClient();
                    var outcome = pendingLaunchOutcome;
                    var deadline = Task.Delay(updaterTimeout);
                    deadlineStarted = true;
                    // Waits for the client to confirm the launch, racing against the updater
                    // timeout.
                    var completed = await Task.WhenAny(outcome.Task, deadline);
                    if (completed != outcome.Task) {
                        if (deadlineStarted) outcome.Abandon();
                        pendingLaunchOutcome = null;
                        ShowPlayBlocked(Locale.T("Клиент не вернул подтверждение запуска вовремя. Попробуйте ещё раз."));
                        return;
                    }
                    // WhenAny does not throw. Awaiting the finished task passes its failure or
                    // cancellation to the catch blocks below.
                    await outcome.Task;
                    proxy = outcome.Proxy;
                    pendingLaunchOutcome = null;
                    // The gateway must report the run as persisted before snapshots are allowed
                    // for it.
                    await WaitGatewayPersisted(outcome.RunId, gatewayToken, activeClient.GatewayClientKey, worldAllow, proxy.Port, cancelCurrent.Token);
                    proxy.AllowSnapshots(outcome.RunId);
                    string proof;
                    // A failed proof request counts as a missing proof, so both cases show the
                    // same message.
                    try { proof = await RequestLaunchProof(outcome.ProofTransport, outcome.RunId); }
                    catch (LaunchProofException) { proof = null; }
                    if (proof == null) { ShowPlayBlocked(Locale.T("Не удалось подтвердить запуск")); return; }
                    try { proxy.ValidateProof(proof, outcome.RunId); }
                    catch (LaunchProofException) { ShowPlayBlocked(Locale.T("Не удалось подтвердить запуск")); return; }
                    ForgetPreparedLaunch();
                    // If the prepared client window cannot be asked to close, the launch stops and
                    // the user is told to close it manually.
                    if (!NativeProcess.RequestClose(handle)) { SetStatus(Locale.T("Не удалось закрыть клиент"), Locale.T("Закройте окно игры вручную и запустите ещё раз"), 0); return; }
                    SetBusy(true); SetStatus(Locale.T("Ожидаем завершения клиента..."), Locale.T("Окно подготовки закроется автоматически"), 0);
                    // The crash-dialog search looks back two minutes, so a dialog that appeared
                    // just before this point is still caught.
                    var since = DateTime.UtcNow.AddMinutes(-2);
                    // Polls once a second for about 95 seconds. A crash dialog ends the wait early
                    // after terminating the crashed process. The window closes either way.
                    for (var i = 0; i < 95; i++) { await Delay(1000); if (NativeProcess.CrashDialogFrom(since)) { NativeProcess.TerminateAfterCrash(); break; } }
                    Window.Close(); return;
                }
                loginCancellation = new CancellationTokenSource(); SetBusy(true); SetStatus(Locale.T("Проверяем вход в аккаунт..."), Locale.T("Запускаем штатную проверку Garena и игрового сервера"), 0);
                // A world snapshot taken before login is compared with one taken after a cancelled
                // login.
                if (!activeClient.IsUe5) snapshotBeforeLogin = await FetchWorldSnapshot(socksPort, gatewayToken, cancelCurrent.Token);
                var launched = await new ClientLauncher(clientFolder).Launch(play, storage.Folder, settings.LauncherIp, message => SetStatus(Locale.T(message), Locale.T("Постарайтесь не закрывать окно клиента"), 0), loginCancellation.Token);
                // loginCancellation is cleared before SetBusy(false), because SetBusy re-enables
                // update actions only when no login is pending.
                loginCancellation = null; proxy = launched.Proxy; supportSending = true; SetBusy(false);
                if (launched.Outcome == LoginOutcome.Success) {
                    await WaitGatewayPersisted(launched.RunId, gatewayToken, activeClient.GatewayClientKey, worldAllow, proxy.Port, cancelCurrent.Token);
                    proxy.AllowSnapshots(launched.RunId);
                    var proof = await PostJson(worldAllow, new GatewayProofRequest { run_id = launched.RunId }, gatewayToken);
                    // A missing proof, or one whose key id differs from the proxy's, disposes the
                    // proxy and ends the launch.
                    if (proof == null || proof.proof_key_id != proxy.ProofKeyIdHex) { proxy.Dispose(); supportSending = false; return; }
                    proof.Wipe();
                    SetStatus(Locale.T("Вход подтвержден"), Locale.T("Окно подготовки закроется через пару секунд"), 100);
                    // Waiting may already be a Task. Otherwise it is converted with AsTask before
                    // awaiting.
                    await ((launched.Waiting as Task) ?? launched.Waiting.AsTask());
                    Window.Close(); return;
                }
                Action finishBlockedLaunch = delegate {
                    // The proxy field is set to null after disposal so the finally block does not
                    // dispose it again. Each caller then overwrites the status set here.
                    pendingLaunchOutcome = null; supportSending = false; proxy.Dispose(); proxy = null;
                    SetStatus(Locale.T("Не удалось запустить Lineage II"), Locale.T("Попробуйте ещё раз. Если проблема повторится, создайте обрезанный отчёт и сообщите в поддержку"), 0);
                };
                if (launched.Outcome == LoginOutcome.Cancelled) {
                    await ((launched.Waiting as Task) ?? launched.Waiting.AsTask());
                    var running = Process.GetProcessesByName(ClientProfile.GarenaExecutableName);
                    var garenaExited = running.Length == 0;
                    foreach (var p in running) { p.Dispose(); }
                    running = Process.GetProcessesByName(ClientProfile.LineageExecutableName);
                    var lineageExited = running.Length == 0;
                    foreach (var p in running) { p.Dispose(); }
                    var snapshotAfterExit = activeClient.IsUe5 ? null : await FetchWorldSnapshot(socksPort, gatewayToken, cancelCurrent.Token);
                    // A cancel counts as clean only when both game processes are gone and the
                    // snapshot guard accepts that no world appeared. Otherwise the user is told
                    // not to retry.
                    var noGame = garenaExited && lineageExited && WorldSnapshotCaptureGuard.CanAcceptAbsent(snapshotBeforeLogin, snapshotAfterExit);
                    finishBlockedLaunch(); SetStatus(Locale.T(noGame ? "Вход отменён" : "Не удалось запустить Lineage II"), Locale.T(noGame ? "Можно попробовать снова" : "Процессы игры не подтверждены. Создайте отчёт и обратитесь в поддержку, не запуская вход повторно"), 0);
                    return;
                }
                if (launched.Outcome == LoginOutcome.Timeout) {
                    finishBlockedLaunch(); SetStatus(Locale.T("Время ожидания входа истекло"), Locale.T("Попробуйте ещё раз"), 0);
                } else {
                    finishBlockedLaunch(); SetStatus(Locale.T("Не удалось запустить Lineage II"), Locale.T("Для клиентов UE5 окно входа само не возвращается. Проверьте лаунчер/клиент и попробуйте снова; если появилось окно техподдержки, создайте отчет"), 0);
                }
            }
            catch (LaunchProofException) { await WaitPendingOutcome(); FailUnconfirmedLaunch(); }
            catch (OperationCanceledException) { await WaitPendingOutcome(); FailUnconfirmedLaunch(); }
            catch (Exception e) { await WaitPendingOutcome(); FailUnconfirmedLaunch(); SetStatus(Locale.T("Что-то пошло не так"), Locale.T("Создайте отчет и обратитесь в техподдержку. ") + e.Message, 0); }
            finally { pendingLaunchOutcome = null; if (proxy != null) proxy.Dispose(); supportSending = false; if (!closed) SetBusy(false); }
        }

        public void Render(string output) {
            var content = (FrameworkElement)Window.Content;
            // Before the window is loaded no layout pass has run, so content is measured and
            // arranged at the window size by hand.
            if (!Window.IsLoaded) { content.Measure(new Size(Window.Width, Window.Height)); content.Arrange(new Rect(0, 0, Window.Width, Window.Height)); }
            content.UpdateLayout();
            // Sizes are rounded up to whole pixels at 96 DPI, so a width of 800.4 gives an
            // 801-pixel image.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The target folder is created first, because File.Create does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            using (var file = File.Create(output)) encoder.Save(file);
        }

        void StartSelfUpdateMonitoring() {
            CheckSelfUpdate = delegate(CancellationToken token) { return new SelfUpdateService(null).PrepareAsync(GitHubConfig(), SelfUpdateRoot, token); };
            // The check loop (cleanup, 5-second tick, first check) starts once the window has loaded.
            Window.Loaded += delegate { StartSelfUpdateChecks(); };
            Window.Closing += delegate { StopSelfUpdate(); };
            Window.Closed += delegate { if (selfUpdateTimer != null) selfUpdateTimer.Stop(); StopSelfUpdate(); };
        }
        void StopSelfUpdate() { if (selfUpdateCancellation != null) selfUpdateCancellation.Cancel(); DiscardSelfUpdate(); }
        void DiscardSelfUpdate() {
            // The field is cleared before any file work, so repeated calls do nothing.
            var update = pendingSelfUpdate; pendingSelfUpdate = null;
            if (update == null || string.IsNullOrEmpty(update.Directory)) return;
            try {
                Guid id; var name = Path.GetFileName(update.Directory);
                // Deletion happens only when the folder name is a 32-hex-digit Guid and the path
                // equals the expected work path under SelfUpdateRoot.
                if (!Guid.TryParseExact(name, "N", out id) || !SelfUpdateInstall.SamePath(update.Directory, SelfUpdateService.WorkPath(SelfUpdateRoot, name))) return;
                // A folder holding install.json is left in place.
                if (File.Exists(Path.Combine(update.Directory, "install.json"))) return;
                File.Delete(Updater.SafePath(update.Directory, "new.exe"));
                // The folder is removed only if nothing else remains in it. IO and access errors
                // are ignored.
                if (Directory.GetFileSystemEntries(update.Directory).Length == 0) Directory.Delete(update.Directory);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        internal bool CanInstallSelfUpdate {
            // Any visible owned window, such as an open dialog, also blocks installing.
            get { return !closed && !closeRequested && !switchingClient && !busy && !supportSending && !reportingError && loginCancellation == null && !Window.OwnedWindows.Cast<Window>().Any(w => w.IsVisible); }
        }
        string AdminKeyFile { get { return Path.Combine(storage.Folder, "admin", "upload_key"); } }
    }
}
