using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalroNo;
using WinForms = System.Windows.Forms;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        async Task ReportErrorAsync(Exception error, string operation, string diagnostic)
        {
            if (closed || closeRequested) return;
            // A running game is not treated as a fault. The user only sees a notice, and nothing
            // is offered for reporting.
            if (error is GameRunningException)
            {
                if (NotifyGameRunning != null) NotifyGameRunning(error.Message);
                else Notice(error.Message);
                return;
            }
            // Auto-login logs attached to the exception replace the caller's diagnostic text
            // instead of being added to it.
            string logs = error.Data[AutoLogin.LogsKey] as string;
            if (!string.IsNullOrEmpty(logs)) diagnostic = Locale.T("Логи автологина: ") + logs;
            string message = UpdateErrorMessage(error) + (string.IsNullOrEmpty(diagnostic) ? "" : "\n\n" + diagnostic);
            // This flag is checked only after the message is built. An error raised while another
            // report is still open or sending is dropped without a prompt.
            if (reportingError) return;
            reportingError = true;
            try
            {
                string question = message + "\n\n" + Locale.T("Сообщить администрации?") + "\n"
                    + Locale.T("Будут отправлены текст ошибки и технические сведения. Ответ появится в чате поддержки.");
                bool confirmed = ConfirmErrorReport != null
                    ? ConfirmErrorReport(question)
                    : MessageBox.Show(Window, question, "DRAMEVEX", MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.No) == MessageBoxResult.Yes;
                if (!confirmed) return;
                Find<TextBlock>("FooterStatus").Text = Locale.T("Отправляем ошибку администрации…");
                bool failed = false;
                string outcome;
                try
                {
                    // Reports are sent one at a time. If one fails, the rest are not sent.
                    foreach (string report in BuildErrorReports(error, operation))
                        await SendSupportErrorAsync(report);
                    outcome = Locale.T("Ошибка отправлена администрации. Ответ появится здесь.");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation through supportCancellation ends the report silently. Any other
                    // cancellation, such as a timeout, may come after the server already received
                    // the report, so the user is asked to check the history rather than resend.
                    if (supportCancellation.IsCancellationRequested) return;
                    failed = true;
                    outcome = Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой.");
                }
                catch (Exception sendError)
                {
                    failed = true;
                    outcome = Locale.T("Не удалось отправить ошибку администрации. ") + SupportError(sendError);
                }
                // The window can close while the send is awaited, so the result is shown only if
                // it is still open.
                if (closed || closeRequested) return;
                if (OpenErrorSupport != null) OpenErrorSupport(outcome, failed);
                else ShowSupport(outcome, failed);
            }
            finally
            {
                // This also runs on every early return, so a later error can be reported again.
                reportingError = false;
            }
        }

        void ShowConfigurationWindow()
        {
            UpdaterConfig config = ConfigStore.Load();
            StackPanel panel;
            Window dialog = Dialog(Locale.T("Настройки обновления"), 720, out panel);
            dialog.Owner = Window;
            Description(panel, Locale.T("Хранение сведений на компьютере, права GitHub и публикация изменений в репозиторий."));
            TextBox repository = Text(panel, Locale.T("GitHub репозиторий"), config.Repository);
            TextBox tag = Text(panel, Locale.T("Release tag"), config.ReleaseTag);
            // With no inspection result, publication stays enabled and only the message warns that
            // the folder is unchecked.
            bool publicationAvailable = clientLayoutInspection == null || clientLayoutInspection.CanPublishUpdates;
            string publicationMessage = Locale.T(clientLayoutInspection == null
                ? "Папка клиента не проверена. Исправьте ошибку на главном экране."
                : (clientLayoutInspection.CanPublishUpdates
                    ? "Найден корень готового клиента UE5. Публикация доступна."
                    : "Это не корень готового клиента UE5. Публикация отключена."));

            TextBox sourceDirectory = null;
            List<Control> publicationControls = new List<Control>();
            TextBlock publicationMode = null;
            if (publicationAvailable)
            {
                // This relies on Directory appending a label, a text box and a browse button in
                // that order. For example, with 6 children already present, the text box is at
                // index 7 and the button at index 8. Changing that layout breaks these casts and
                // the publicationControls[1] lookup below.
                int sourceIndex = panel.Children.Count;
                Directory(panel, Locale.T("Папка для публикации"), ownerFolder, false);
                sourceDirectory = (TextBox)panel.Children[sourceIndex + 1];
                publicationControls.Add(sourceDirectory);
                publicationControls.Add((Control)panel.Children[sourceIndex + 2]);
                publicationMode = Description(panel, publicationMessage);
            }
            else
            {
                Label(panel, Locale.T("Папка для публикации"));
                publicationMode = Description(panel, publicationMessage);
            }

            TextBox extensions = Text(panel, Locale.T("Исключенные расширения"), config.ExcludedExtensions);
            TextBox directories = Text(panel, Locale.T("Исключенные папки"), config.ExcludedDirectories);
            CheckBox delete = Checkbox(panel, Locale.T("Удалять игровые файлы, которых нет в репозитории"), config.DeleteMissingFiles);
            PasswordBox token = Password(panel, Locale.T("GitHub token для публикации (не сохраняется)"), storage.HasGitHubToken);
            TextBlock status = Description(panel);

            Button cancel = null;
            CancellationTokenSource operation = null;
            RoutedEventHandler directoryClick = delegate(object s, RoutedEventArgs e)
            {
                WinForms.FolderBrowserDialog select = new WinForms.FolderBrowserDialog
                {
                    Description = Locale.T("Папка для публикации"),
                    SelectedPath = sourceDirectory.Text,
                    ShowNewFolderButton = false
                };
                try
                {
                    if (select.ShowDialog() == WinForms.DialogResult.OK) sourceDirectory.Text = select.SelectedPath;
                }
                finally { select.Dispose(); }
            };
            if (sourceDirectory != null) ((Button)publicationControls[1]).Click += directoryClick;
            // Saving passes false, so a path that does not exist yet can still be stored.
            // Publishing passes true and requires LegacyProd.exe in the folder. Without the folder
            // field, the current client folder is used unchanged.
            Func<bool, string> readDirectory = delegate(bool validateClient)
            {
                if (sourceDirectory == null) return clientFolder;
                string path = sourceDirectory.Text.Trim();
                if (path.Length == 0 || !Path.IsPathRooted(path)) throw new InvalidDataException(Locale.T("Укажите полный путь к папке клиента UE5."));
                string full = Path.GetFullPath(path);
                if (validateClient
                    && (!System.IO.Directory.Exists(full) || !File.Exists(Updater.SafePath(full, "LegacyProd.exe"))))
                    throw new InvalidDataException(Locale.T("В выбранной папке не найден LegacyProd.exe. Укажите корень готового клиента UE5."));
                return full;
            };
            Func<UpdaterConfig> read = delegate
            {
                UpdaterConfig next = new UpdaterConfig
                {
                    Repository = RepositoryRef.Parse(repository.Text).FullName,
                    ReleaseTag = tag.Text.Trim(),
                    ExcludedExtensions = extensions.Text.Trim(),
                    ExcludedDirectories = directories.Text.Trim(),
                    PreserveIni = true,
                    DeleteMissingFiles = delete.IsChecked == true
                };
                if (next.ReleaseTag.Length == 0) throw new InvalidDataException(Locale.T("Укажите Release tag."));
                // The filter instance is discarded. This line exists only for whatever its
                // constructor checks on the exclusion list.
                new DirectoryFilter(next.ExcludedDirectories);
                return next;
            };
            Action<UpdaterConfig> persist = delegate(UpdaterConfig next)
            {
                // The path is read first, so an invalid path throws before any setting is written.
                string selectedDirectory = readDirectory(false);
                ResetVersionStatus();
                ConfigStore.Save(next);
                settings.ManifestSource = GitHubSource();
                if (sourceDirectory != null) settings.PublicationFolder = selectedDirectory;
                storage.SaveSettings(settings);
                // The cached plan was built from the old settings and is dropped.
                plan = null;
                SetBusy(false);
                UpdateSettingsStatus();
            };
            Button save = Button(panel, Locale.T("Сохранить настройки"));
            save.Click += delegate
            {
                try { persist(read()); status.Text = Locale.T("Настройки сохранены."); }
                catch (Exception error) { status.Text = error.Message; }
            };
            if (sourceDirectory != null)
            {
                cancel = Button(panel, Locale.T("Отменить публикацию"));
                cancel.Visibility = Visibility.Collapsed;
                cancel.Click += delegate { if (operation != null) operation.Cancel(); };
                // The window cannot close while a publication runs. Closing only requests
                // cancellation, and a later close succeeds once the finally block clears
                // operation.
                dialog.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
                {
                    if (operation != null)
                    {
                        e.Cancel = true;
                        operation.Cancel();
                        status.Text = Locale.T("Отмена публикации…");
                    }
                };
            }

            Func<string[], bool, Task> publishFiles = async delegate(string[] selectedFiles, bool changedOnly)
            {
                // Everything up to the first await runs on the UI thread. Because of that, this
                // check blocks a second publication from a double click.
                if (operation != null) return;
                publicationMode.Text = Locale.T(selectedFiles != null ? "Режим: выбранные файлы" : changedOnly ? "Режим: быстрое обновление по размеру и дате" : "Режим: полная проверка SHA-256");
                try
                {
                    UpdaterConfig next = read();
                    string source = readDirectory(true);
                    if (string.IsNullOrWhiteSpace(token.Password)) throw new InvalidDataException(Locale.T("Введите GitHub token для публикации."));
                    // This check runs before persist, so a failed check leaves the saved settings
                    // untouched.
                    Updater.EnsureGameClosed(source);
                    persist(next);
                    operation = new CancellationTokenSource();
                    // A selected-file publication covers only part of the client, so it never
                    // deletes files for players. The saved DeleteMissingFiles value is not
                    // changed.
                    UpdaterConfig publishConfig = selectedFiles == null ? next : new UpdaterConfig
                    {
                        Repository = next.Repository,
                        ReleaseTag = next.ReleaseTag,
                        ExcludedExtensions = next.ExcludedExtensions,
                        ExcludedDirectories = next.ExcludedDirectories,
                        PreserveIni = next.PreserveIni,
                        DeleteMissingFiles = false
                    };
                    foreach (Control control in publicationControls) control.IsEnabled = false;
                    // cancel is set here because publishFiles is wired only to buttons that exist
                    // when sourceDirectory is set.
                    cancel.Visibility = Visibility.Visible;
                    // Progress is created on the UI thread. Reports from the worker are therefore
                    // marshalled back to that thread before they touch status.
                    Progress<string> progress = new Progress<string>(delegate(string text) { status.Text = text; });
                    SyncService service = new SyncService(delegate(string text) { ((IProgress<string>)progress).Report(text); }, source);
                    // The password is read here on the UI thread, because the lambda passed to
                    // Task.Run cannot access the PasswordBox.
                    string accessToken = token.Password;
                    Func<int, List<string>, Task<bool>> reviewFiles = async delegate(int count, List<string> removed)
                    {
                        // The sync service calls this from a worker thread, so both dialogs are
                        // shown through the window's dispatcher.
                        return await dialog.Dispatcher.InvokeAsync(delegate()
                        {
                            string summary = Locale.T("Репозиторий: ") + next.Repository + "\n" +
                                Locale.T("Папка для публикации") + ": " + source + Locale.T("\nИзменено файлов: ") + count + Locale.T("\nУдалить у игроков: ") + removed.Count;
                            if (removed.Count > 0)
                            {
                                StackPanel content;
                                Window review = Dialog(Locale.T("Файлы для удаления"), 650, out content);
                                review.Owner = dialog;
                                Description(content, summary);
                                content.Children.Add(new TextBox
                                {
                                    Text = string.Join(Environment.NewLine, removed),
                                    IsReadOnly = true,
                                    Height = 220,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                                });
                                // Closing the review window any way other than the approve button
                                // counts as a refusal.
                                bool approved = false;
                                Button approve = new Button { Content = Locale.T("Опубликовать обновление и удаления"), Margin = new Thickness(0, 12, 0, 0) };
                                content.Children.Add(approve);
                                approve.Click += delegate { approved = true; review.Close(); };
                                review.ShowDialog();
                                return approved;
                            }
                            return MessageBox.Show(dialog, summary + Locale.T("\n\nОпубликовать?"), Locale.T("Публикация в GitHub"),
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                        });
                    };
                    // Task.Run keeps the synchronisation off the UI thread. Its review callback
                    // and progress updates come back through the dispatcher.
                    SyncResult result = await Task.Run(() => selectedFiles != null
                        ? service.SyncSelectedAsync(publishConfig, accessToken, selectedFiles, operation.Token, reviewFiles)
                        : changedOnly
                            ? service.SyncChangedAsync(publishConfig, accessToken, operation.Token, reviewFiles)
                            : service.SyncAsync(publishConfig, accessToken, operation.Token, reviewFiles));
                    status.Text = result.WasCurrent ? Locale.T("Изменений нет.")
                        : Locale.T("Опубликовано: ") + result.Version + Locale.T(" · файлов: ") + result.ChangedFiles + Locale.T(", удалений: ") + result.DeletedFiles;
                }
                catch (OperationCanceledException) { status.Text = Locale.T("Публикация отменена."); }
                catch (Exception error) { status.Text = Locale.T("Ошибка: ") + error.Message; }
                finally
                {
                    // The token is cleared after every attempt, whether it succeeded, failed or
                    // was cancelled. It has to be entered again for each publication.
                    token.Clear();
                    // Resetting operation to null allows the next publication and lets the window
                    // close.
                    if (operation != null) { operation.Dispose(); operation = null; }
                    foreach (Control control in publicationControls) control.IsEnabled = true;
                    cancel.Visibility = Visibility.Collapsed;
                }
            };

            if (sourceDirectory != null)
            {
                Button publish = Button(panel, Locale.T("Опубликовать"));
                publish.Click += async delegate { await publishFiles(null, false); };
                Button publishChanged = Button(panel, Locale.T("Опубликовать изменения"));
                publishChanged.Click += async delegate { await publishFiles(null, true); };
                // The selected-files and updater handlers share this window's state, its running
                // publication included.
                PublisherDialog handlers = new PublisherDialog { dialog = dialog, status = status, publicationMode = publicationMode, readDirectory = readDirectory, publishFiles = publishFiles,
                    read = read, persist = persist, token = token, cancel = cancel, publicationControls = publicationControls, getOperation = () => operation, setOperation = value => operation = value };
                Button(panel, Locale.T("Опубликовать выбранные файлы")).Click += handlers.AddFilesClick;
                Button(panel, Locale.T("Опубликовать этот апдейтер")).Click += handlers.PublishUpdaterClick;
            }

            dialog.ShowDialog();

            // This window's own helpers. As local functions they hide the types Label, Directory
            // and Button in this method only, which is why System.IO.Directory is written in full.
            // The window's own Description and Field, with the block Description adds handed back.
            TextBlock Description(Panel parent, string text = "") { Launcher.Description(parent, text); return (TextBlock)parent.Children[parent.Children.Count - 1]; }
            TextBlock Label(Panel parent, string text) { TextBlock label = new TextBlock { Text = text, FontSize = 12, Foreground = Brush("#C1C1C2"), Margin = new Thickness(0, 14, 0, 7) }; parent.Children.Add(label); return label; }
            TextBox Text(Panel parent, string label, string value) { return Field(parent, label, value); }
            // Appends a label, a text box and a browse button, in that order; the caller wires the button.
            TextBox Directory(Panel parent, string label, string value, bool readOnly) { TextBox box = Text(parent, label, value); box.IsReadOnly = readOnly; Button(parent, Locale.T("Выбрать папку…")); return box; }
            CheckBox Checkbox(Panel parent, string text, bool value) { CheckBox box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 14, 0, 0) }; parent.Children.Add(box); return box; }
            PasswordBox Password(Panel parent, string label, bool saved) { Label(parent, label + (saved ? " ✓" : "")); PasswordBox box = new PasswordBox(); parent.Children.Add(box); return box; }
            Button Button(Panel parent, string text) { Button button = new Button { Content = text, Margin = new Thickness(0, 12, 0, 0) }; parent.Children.Add(button); return button; }
        }
    }
}
