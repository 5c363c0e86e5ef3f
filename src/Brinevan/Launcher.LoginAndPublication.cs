using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using TalroNo;
using Forms = System.Windows.Forms;

namespace Brinevan
{
    public sealed partial class Launcher{
        async Task PerformLoginAsync()
        {
            // A non-null loginCancellation means a launch is already in progress, so this also
            // blocks a second click while the first is still running.
            if (switchingClient || busy || loginCancellation != null) return;
            if (IsGitHubSource && availability == UpdateAvailability.Outdated)
            {
                UpdateSettingsStatus();
                Notice(Locale.T("Клиент игры устарел, требуется обновление."));
                return;
            }
            // && binds tighter than ||, so a null plan blocks only through UpdateIncomplete.
            if (settings.UpdateIncomplete || plan != null && plan.Pending.Count != 0)
            {
                Notice(Locale.T("Сначала завершите обновление и проверку клиента."));
                return;
            }
            StopVersionCheck();
            loginCancellation = new CancellationTokenSource();
            SetLaunchBusy(true);
            Exception error = null;
            try
            {
                try
                {
                    string executablePath = AutoLogin.SelectExecutable(clientFolder, settings.Executable);
                    if (!File.Exists(executablePath))
                    {
                        Notice(Locale.T("Файл игры не найден. Нажмите «Починить клиент»."));
                        return;
                    }
                    string system = Path.GetDirectoryName(executablePath);

                    await Task.Run(RestoreGameBackups);
                    loginCancellation.Token.ThrowIfCancellationRequested();
                    // Options are asked for when the choice isn't remembered, or when the saved
                    // language or renderer isn't one of the values handled here. For example, a
                    // remembered "dxvk" skips this check, but a remembered "vulkan" forces the
                    // dialog.
                    bool askOptions = GameOptions.MustAsk(settings);
                    // A remembered dxvk choice still needs the Vulkan probe. If Vulkan is gone,
                    // the dialog reopens instead of starting a renderer that can't run.
                    if (askOptions || settings.Renderer == "dxvk")
                    {
                        SetStatus(Locale.T("Проверка видеокарты"), Locale.T("Проверяем доступность Vulkan"), 0);
                        RendererSupport support = await Task.Run(() => RendererSupport.Detect(system));
                        loginCancellation.Token.ThrowIfCancellationRequested();
                        if (askOptions || !support.Vulkan)
                        {
                            // False means the user closed the options dialog, so nothing is
                            // started.
                            if (!ShowLaunchOptions(support))
                            {
                                UpdateSettingsStatus();
                                return;
                            }
                        }
                    }
                    loginCancellation.Token.ThrowIfCancellationRequested();

                    Account account = accounts.FirstOrDefault(
                        candidate => candidate.Id == settings.SelectedAccount);
                    if (account != null)
                    {
                        AutoLogin.VerifyClient(executablePath);
                    }
                    GameOptions.Apply(system, settings.GameLanguage, settings.Renderer);
                    // StartGame can replace executablePath, and ResolveGame below must see that
                    // updated path.
                    Process game = AutoLogin.StartGame(ref executablePath);
                    try
                    {
                        if (account == null)
                        {
                            SetStatus(Locale.T("Клиент запущен"), Locale.T("Вход без сохранённого аккаунта"), 0);
                            return;
                        }
                        // Progress<T> posts to the context captured here on the UI thread, so
                        // SetStatus runs on that thread even when AutoLogin reports from
                        // elsewhere.
                        IProgress<string> progress = new Progress<string>(text =>
                        {
                            SetStatus(Locale.T("Автоматический вход"), text, 0);
                        });
                        SetStatus(Locale.T("Автоматический вход"), Locale.T("Ожидаем игровой процесс"), 0);
                        Process resolved = await AutoLogin.ResolveGame(game, executablePath, loginCancellation.Token);
                        // When ResolveGame returns a different process, the original handle is
                        // released here. The finally below then disposes the resolved one.
                        if (resolved.Id != game.Id)
                        {
                            game.Dispose();
                            game = resolved;
                        }
                        await AutoLogin.Run(
                            game,
                            account,
                            storage.Folder,
                            text => progress.Report(text),
                            loginCancellation.Token);
                    }
                    finally
                    {
                        game.Dispose();
                    }
                }
                catch (OperationCanceledException)
                {
                    SetStatus(Locale.T("Автовход отменён"), Locale.T("Запуск отменён пользователем"), 0);
                }
                catch (Exception ex)
                {
                    SetStatus(Locale.T("Запуск / автологин"), ex.Message, 0);
                    error = ex;
                }
                // Cancellation leaves error null, so only real failures open the error dialog. The
                // dialog is awaited outside the catch blocks.
                if (error != null)
                {
                    await ShowUpdaterErrorAsync(error, "Запуск / автологин");
                }
            }
            finally
            {
                // This runs for every return above as well, so busy state and the token are always
                // reset.
                loginCancellation.Dispose();
                loginCancellation = null;
                SetLaunchBusy(false);
                // A close requested while the launch ran was deferred until now.
                if (closeRequested)
                {
                    Window.Close();
                }
            }
        }

        async void CheckTimerTick(object sender, EventArgs e)
        {
            await RefreshSelfUpdateAsync();
        }

        async void StartSelfUpdateChecks()
        {
            // Leftovers that are locked or not accessible are left for a later start.
            try { SelfUpdateInstall.CleanCompleted(SelfUpdateRoot); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            selfUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            selfUpdateTimer.Tick += CheckTimerTick;
            selfUpdateTimer.Start();
            await RefreshSelfUpdateAsync();
        }

        async Task RefreshSelfUpdateAsync()
        {
            // The timer ticks every 5 seconds, but with no pending update the server is only
            // queried after nextSelfCheck. A found but uninstalled update is retried on every tick
            // instead.
            if (switchingClient || CheckSelfUpdate == null || !IsGitHubSource || selfChecking || selfInstalling ||
                !CanInstallSelfUpdate || (pendingSelfUpdate == null && DateTime.UtcNow < nextSelfCheck)) return;
            CancellationTokenSource operation = new CancellationTokenSource();
            // The 3-minute limit covers both the check and the download/install. On timeout the
            // update is discarded by the cancellation catch.
            operation.CancelAfter(TimeSpan.FromMinutes(3));
            selfUpdateCancellation = operation;
            selfChecking = true;
            var check = BeginProfileCheck();
            Exception error = null;
            try
            {
                try
                {
                    if (pendingSelfUpdate == null)
                    {
                        // The next check time is set before querying, so a failing check still
                        // waits 5 minutes before it runs again.
                        nextSelfCheck = DateTime.UtcNow.AddMinutes(5);
                        pendingSelfUpdate = await CheckSelfUpdate(operation.Token);
                        operation.Token.ThrowIfCancellationRequested();
                    }
                    // If installing isn't allowed right now, pendingSelfUpdate is kept and the
                    // next tick tries again.
                    if (pendingSelfUpdate == null || !CanInstallSelfUpdate) return;

                    selfInstalling = true;
                    StopVersionCheck();
                    SetUpdateActionsEnabled(false);
                    Window.IsEnabled = false;
                    SetStatus(Locale.T("Обновляем апдейтер"), Locale.T("Сейчас он закроется и откроется снова"), 0);
                    string planFile = await StartSelfUpdate(pendingSelfUpdate, operation.Token);
                    operation.Token.ThrowIfCancellationRequested();
                    // If the window was closed while the update was prepared, the commit marker is
                    // not written.
                    if (closed || closeRequested) return;
                    UpdaterInstallPlan planInfo = SelfUpdateInstall.ReadPlan(planFile);
                    // The "commit" marker with the plan's nonce is written next to the plan file
                    // before the window closes.
                    SelfUpdateInstall.Marker(Path.GetDirectoryName(planFile), "commit", planInfo.Nonce);
                    Window.Close();
                }
                catch (OperationCanceledException)
                {
                    DiscardSelfUpdate();
                }
                catch (Exception ex)
                {
                    DiscardSelfUpdate();
                    try
                    {
                        string log = SelfUpdateService.WorkPath(SelfUpdateRoot, "last-error.txt");
                        Directory.CreateDirectory(Path.GetDirectoryName(log));
                        File.WriteAllText(log, DateTime.UtcNow.ToString("O") + Environment.NewLine + ex);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // Only failures during installation with the window still open reach the user.
                    // Check failures are only written to last-error.txt.
                    if (selfInstalling && !closed) error = ex;
                }
                if (error != null)
                {
                    // Installation disabled the window, so it must be re-enabled before the modal
                    // error dialog.
                    Window.IsEnabled = true;
                    await ShowUpdaterErrorAsync(error, "Обновление апдейтера",
                        Locale.T("Не удалось обновить апдейтер. Текущая версия продолжит работу."));
                }
            }
            finally
            {
                selfChecking = false;
                selfInstalling = false;
                selfUpdateCancellation = null;
                operation.Dispose();
                if (!closed && !switchingClient)
                {
                    Window.IsEnabled = true;
                    // Update actions stay disabled while a launch is busy or a login is running.
                    SetUpdateActionsEnabled(!busy && loginCancellation == null);
                    if (!busy && loginCancellation == null) UpdateSettingsStatus();
                }
                EndProfileCheck(check);
            }
        }

        /// <summary>
        /// Holds the publication window's controls and the delegates wired up by the owner. The
        /// handlers below act on this shared state.
        /// </summary>
        sealed class SourcePublicationDialog
        {
            public Window dialog; public TextBox folder; public UpdaterConfig config; public TextBox extensions;
            public TextBox directories; public TextBlock keyState; public TextBlock status; public ListBox list;
            public StackPanel selection; public Button publish; public Button cancel;
            public List<ServerPublisher.Change> changes; public CancellationTokenSource operation;
            public List<Control> controls; public Action refreshKey; public Func<bool> askKey;
            public Action<bool> lockUi; public Func<ServerPublisher.Policy> readPolicy;
            public Func<string> readFolder; public Func<Func<ServerPublisher, IProgress<string>,
                CancellationToken, Task>, Task> run; public Launcher Owner;

            public void RefreshKeyState()
            {
                keyState.Text = File.Exists(Owner.AdminKeyFile)
                    ? Locale.T("Ключ администратора: настроен.")
                    : Locale.T("Ключ администратора не указан.");
            }

            public bool ChooseKey()
            {
                using (var picker = new Forms.FolderBrowserDialog
                {
                    Description = Locale.T("Выберите папку, где лежит ключ администратора DrameVex"),
                    ShowNewFolderButton = false
                })
                {
                    if (picker.ShowDialog() != Forms.DialogResult.OK) return false;
                    try
                    {
                        ServerPublisher.InstallKey(ServerPublisher.FindKey(picker.SelectedPath), Owner.AdminKeyFile);
                        refreshKey();
                        return true;
                    }
                    catch (Exception error)
                    {
                        status.Text = Locale.T("Ошибка: ") + error.Message;
                        return false;
                    }
                }
            }

            public void LockControls(bool locked)
            {
                foreach (Control item in controls) item.IsEnabled = !locked;
                cancel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
                // On unlock, Publish is enabled only when at least one change is selected.
                if (!locked) publish.IsEnabled = changes != null && changes.Any(change => change.Selected);
            }

            public ServerPublisher.Policy ReadSavedPolicy()
            {
                var policy = ServerPublisher.Policy.Parse(extensions.Text, directories.Text);
                // The parsed policy is written back to the config, so the saved lists match what
                // the comparison used.
                config.ExcludedExtensions = string.Join(", ", policy.ExcludedExtensions);
                config.ExcludedDirectories = string.Join(", ", policy.IgnoredDirectories);
                ConfigStore.Save(config);
                return policy;
            }

            public string ReadFolder()
            {
                // Surrounding quotes from a pasted path are stripped. Empty input makes
                // GetFullPath throw.
                string raw = folder.Text.Trim().Trim('"');
                string full = Path.GetFullPath(raw);
                string folderPath = full.TrimEnd('\\');
                // The folder must contain a "system" subfolder to count as a client root.
                if (!Directory.Exists(Path.Combine(folderPath, "system")))
                    throw new InvalidDataException(
                        Locale.T("В папке нет папки system. Укажите корень клиента DrameVex."));
                Owner.settings.PublicationFolder = folderPath;
                Owner.storage.SaveSettings(Owner.settings);
                return folderPath;
            }

            public async Task Run(Func<ServerPublisher, IProgress<string>, CancellationToken, Task> work)
            {
                // Controls are unlocked whether the work finishes or throws.
                try { await run(work); }
                finally { LockControls(false); }
            }

            public void FolderButton_Click(object sender, RoutedEventArgs e)
            {
                using (var picker = new Forms.FolderBrowserDialog
                {
                    Description = Locale.T("Папка клиента DrameVex"), SelectedPath = folder.Text, ShowNewFolderButton = false
                })
                {
                    if (picker.ShowDialog() == Forms.DialogResult.OK) folder.Text = picker.SelectedPath;
                }
            }

            public async void Compare_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    await Run(async (publisher, progress, cancel) =>
                        changes = await publisher.Compare(readPolicy(), false, progress, cancel));
                    status.Text = changes.Count == 0
                        ? Locale.T("Серверная сборка уже совпадает с клиентом.") : Locale.T("Проверьте список.");
                    list.ItemsSource = changes; list.IsEnabled = changes.Count > 0;
                    selection.IsEnabled = changes.Count > 0;
                    publish.IsEnabled = changes.Any(change => change.Selected);
                }
                catch (Exception error) { status.Text = Locale.T("Ошибка: ") + error.Message; }
            }

            public void Cancel_Click(object sender, RoutedEventArgs e) { operation?.Cancel(); }

            public void SelectChanges_Click(object sender, RoutedEventArgs e)
            {
                // Only additions and updates are selected. Deletions keep their current state and
                // have to be chosen separately.
                foreach (ServerPublisher.Change change in changes.Where(change => !change.Delete))
                    change.Selected = true;
                list.Items.Refresh(); publish.IsEnabled = true;
            }

            public void SelectDeletions_Click(object sender, RoutedEventArgs e)
            {
                foreach (ServerPublisher.Change change in changes.Where(change => change.Delete))
                    change.Selected = true;
                list.Items.Refresh(); publish.IsEnabled = changes.Any(change => change.Selected);
            }

            public void SelectNone_Click(object sender, RoutedEventArgs e)
            {
                foreach (ServerPublisher.Change change in changes) change.Selected = false;
                list.Items.Refresh();
            }

            public void Dialog_Closing(object sender, CancelEventArgs e)
            {
                // Closing is refused while an operation runs. Cancellation is requested, and the
                // user has to close again.
                if (operation != null) { e.Cancel = true; operation.Cancel(); }
            }

            public async void Publish_Click(object sender, RoutedEventArgs e)
            {
                // Before any comparison, changes is null and nothing is published.
                var selected = changes == null ? new List<ServerPublisher.Change>() : changes.Where(change => change.Selected).ToList();
                if (selected.Count == 0) return;
                // For example, 5 selected with 2 deletions gives copied 3 and removed 2. Any
                // deletion switches the prompt to a warning icon.
                int copied = selected.Count(change => !change.Delete);
                int removed = selected.Count - copied;
                var answer = MessageBox.Show(
                    Locale.T("Опубликовать обновление?\r\n\r\nКопируется: ") + copied +
                    Locale.T("\r\nУдаляется: ") + removed + Locale.T(". Удаление возможно."),
                    Locale.T("Публикация обновления"), MessageBoxButton.OKCancel,
                    removed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);
                if (answer != MessageBoxResult.OK) return;
                if (Owner.AdminKey == null)
                {
                    // AdminKey is checked again because the picker can succeed without a usable
                    // key.
                    if (!askKey() || Owner.AdminKey == null) return;
                }
                try
                {
                    string summary = null;
                    await Run(async (publisher, progress, cancel) =>
                    {
                        // The server is compared again just before publishing. Only changes that
                        // still match a selected one by path, delete flag and hash are sent. A
                        // file edited since the list was shown is dropped without notice.
                        var current = await publisher.Compare(readPolicy(), false, progress, cancel);
                        var currentSelected = current.Where(change => {
                            var original = selected.FirstOrDefault(candidate =>
                                candidate.RelativePath == change.RelativePath && candidate.Delete == change.Delete);
                            return original != null && change.Hash == original.Hash;
                        }).ToList();
                        // One invalid client file aborts the whole publication before anything is
                        // sent.
                        string invalid = publisher.InvalidClientFiles(currentSelected);
                        if (invalid.Length > 0)
                            throw new InvalidDataException(Locale.T("Некорректные файлы клиента: ") + invalid);
                        var result = await publisher.Publish(currentSelected, progress, cancel);
                        summary = Locale.T("Опубликовано ") + result.Published +
                            Locale.T(", удалено ") + result.Deleted + ".";
                    });
                    // The published list is stale now, so another publication needs a new
                    // comparison.
                    changes = null; list.ItemsSource = null;
                    status.Text = summary;
                    // This token is never cancelled, so the configuration check can't be aborted
                    // from the dialog.
                    await Owner.CheckServerConfiguration(new CancellationTokenSource().Token);
                }
                catch (Exception error)
                {
                    status.Text = Locale.T("Ошибка: ") + error.Message;
                }
            }
        }
    }
}
