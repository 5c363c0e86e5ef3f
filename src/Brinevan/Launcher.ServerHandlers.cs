using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        sealed partial class Server
        {
            /// <summary>Запускает работу на сервере, спрашивая ключ, если его ещё нет, и защищает от двойного запуска,
            /// пока предыдущее не закончилось.</summary>
            async Task run(Func<ServerPublisher, IProgress<string>, CancellationToken, Task> work)
            {
                // A non-null operation means a run is still in progress, so a second click returns
                // silently until the finally block clears it.
                if (operation != null) return;
                // The key prompt only appears when the key file is missing, and the run stops if
                // it is declined.
                if (!File.Exists(launcher.AdminKeyFile) && !askKey()) return;
                operation = new CancellationTokenSource();
                lockUi(true);
                // The Progress object is created here, on the calling UI thread, so status reports
                // from the background tasks reach ShowStatus on that thread. Any failure or
                // cancellation ends up in the status line.
                try { await work(new ServerPublisher(launcher.AdminKeyFile), new Progress<string>(ShowStatus), operation.Token); }
                catch (OperationCanceledException) { status.Text = Locale.T("Отменено."); }
                catch (Exception ex) { status.Text = Locale.T("Ошибка: ") + ex.Message; }
                finally { operation.Dispose(); operation = null; lockUi(false); }
            }
            public void ShowStatus(string text)
            {
                status.Text = text;
            }
            /// <summary>Просит указать папку с ключом администратора, если ключа ещё нет.</summary>
            public void RequireKey(object s, RoutedEventArgs e)
            {
                if (!File.Exists(launcher.AdminKeyFile)) { status.Text = Locale.T("Один раз укажите папку с ключом администратора."); askKey(); return; }
            }
            /// <summary>Показывает то, чем сервер отличается от папки, но ничего не записывает.</summary>
            public async void ShowChanges(object s, RoutedEventArgs e)
            {
                await run(delegate (ServerPublisher server, IProgress<string> progress, CancellationToken token) { return ShowChanges(server, progress, token); });
            }
            public async Task ShowChanges(ServerPublisher server, IProgress<string> progress, CancellationToken token)
            {
                string root = readFolder();
                ServerPublisher.Policy policy = readPolicy();
                progress.Report(Locale.T("Читаем опубликованную версию…"));
                // The published version is read first, then the folder is scanned, both off the UI
                // thread and with the same token.
                Dictionary<string, Dictionary<string, object>> remote = await Task.Run(delegate () { return server.Published(token); });
                List<ServerPublisher.LocalFile> local = await Task.Run(delegate () { return ServerPublisher.Scan(root, policy, Path.Combine(launcher.storage.Folder, "admin", "hash-cache.txt"), delegate (string text) { progress.Report(text); }, token); });
                // The result is kept in changes, which Publish later filters by the Selected flag.
                changes = ServerPublisher.Compare(local, remote, policy);
                list.ItemsSource = changes;
                list.Visibility = selection.Visibility = changes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // For example, 5 changes with 2 marked Delete give extra 3 and missing 2.
                int extra = changes.Count(delegate (ServerPublisher.Change c) { return !c.Delete; });
                int missing = changes.Count - extra;
                status.Text = changes.Count == 0 ? Locale.T("Изменений нет: на сервере то же самое, что в папке.")
                    : Locale.T("Изменённых и новых файлов: ") + extra + Locale.T(". Есть на сервере, но нет в папке: ") + missing + Locale.T(" (удаление не отмечено). Отметьте нужное и нажмите «Опубликовать выбранное».");
            }
            /// <summary>Заново спрашивает ключ и проверяет его.</summary>
            public async void ChangeKey(object s, RoutedEventArgs e)
            {
                if (!askKey()) return;
                await run(delegate (ServerPublisher server, IProgress<string> progress, CancellationToken token) { return CheckKey(server, progress, token); });
            }
            /// <summary>Проверяет ключ: ничего не пишет, сообщает, работает ли он.</summary>
            public async Task CheckKey(ServerPublisher server, IProgress<string> progress, CancellationToken token)
            {
                progress.Report(Locale.T("Проверка ключа…"));
                string identity = await Task.Run(delegate () { return server.Command("status", token); });
                // Only the first line of the server reply is shown.
                status.Text = Locale.T("Ключ работает. Сервер: ") + identity.Split('\n')[0];
            }
            /// <summary>Публикует отмеченные изменения после подтверждения.</summary>
            public async void Publish(object s, RoutedEventArgs e)
            {
                // Before any comparison has run, changes is null, so this falls through to
                // "nothing ticked".
                List<ServerPublisher.Change> selected = changes == null ? new List<ServerPublisher.Change>() : changes.Where(delegate (ServerPublisher.Change c) { return c.Selected; }).ToList();
                if (selected.Count == 0) { status.Text = Locale.T("Ничего не отмечено."); return; }
                int removed = selected.Count(delegate (ServerPublisher.Change c) { return c.Delete; });
                // Anything but Yes cancels before a key is asked for or the server is contacted.
                // For example, 4 ticked entries with 1 Delete show 3 to publish and 1 to remove.
                if (MessageBox.Show(dialog, Locale.T("Опубликовать файлов: ") + (selected.Count - removed) + Locale.T("\nУдалить у игроков: ") + removed + Locale.T("\n\nИгроки получат это обновление. Продолжить?"), "DRAMEVEX", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await run(delegate (ServerPublisher server, IProgress<string> progress, CancellationToken token) { return Publish(server, progress, token, selected); });
            }
            async Task Publish(ServerPublisher server, IProgress<string> progress, CancellationToken token, List<ServerPublisher.Change> selected)
            {
                // This runs before the upload, so an exception here reports an error and nothing
                // is published.
                Updater.EnsureGameClosed(readFolder());
                ServerPublisher.Policy policy = readPolicy();
                string result = await Task.Run(delegate () { return server.Publish(selected, policy, null, delegate (string text) { progress.Report(text); }, token, "publish"); });
                status.Text = Locale.T("Опубликовано. ") + result;
                // Убираем опубликованное из списка и обновляем состояние версии.
                changes = changes.Except(selected).ToList();
                list.ItemsSource = changes;
                launcher.ResetVersionStatus();
                launcher.UpdateSettingsStatus();
            }
            async Task Republish(ServerPublisher server, IProgress<string> progress, CancellationToken token, string executable)
            {
                // Passes an empty change list and a null policy, so only the executable is sent.
                string result = await Task.Run(delegate () { return server.Publish(new List<ServerPublisher.Change>(), null, executable, delegate (string text) { progress.Report(text); }, token, "publish"); });
                status.Text = Locale.T("Апдейтер опубликован. ") + result;
            }
        }
    }
}
