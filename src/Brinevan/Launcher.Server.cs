using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TalroNo;
using Forms = System.Windows.Forms;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        /// <summary>
        /// The server publication window: its handlers (PublishSite.studio) act on the state
        /// below. It publishes with the administrator's key installed at AdminKeyFile.
        /// </summary>
        sealed partial class Server
        {
            readonly Launcher beg;
            readonly Window dialog;
            readonly TextBox folder, extensions, directories;
            readonly TextBlock status;
            readonly ListBox list;
            readonly StackPanel selection;
            readonly Button cancel;
            readonly List<Control> controls = new List<Control>();
            List<ServerPublisher.Change> changes;
            CancellationTokenSource operation;

            internal Server(Launcher beg)
            {
                this.beg = beg;
                StackPanel body;
                dialog = beg.Dialog(Locale.T("Публикация на сервер"), 720, out body);
                dialog.MaxHeight = SystemParameters.WorkArea.Height - 40;
                Description(body, Locale.T("Публикация обновлений на сервер ") + "203.0.113.10" + Locale.T(". Игроки получат их при следующей проверке."));
                folder = Field(body, Locale.T("Папка клиента (где лежит папка system)"),
                    String.IsNullOrEmpty(beg.settings.PublicationFolder) ? beg.clientFolder : beg.settings.PublicationFolder);
                UpdaterConfig config = ConfigStore.Load();
                extensions = Field(body, Locale.T("Не публиковать расширения · через запятую"), config.ExcludedExtensions);
                directories = Field(body, Locale.T("Игнорируемые папки · через запятую"), config.ExcludedDirectories);
                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
                body.Children.Add(actions);
                Button show = Add(actions, Locale.T("Показать изменения"), ShowChanges);
                show.Style = (Style)Application.Current.FindResource("Primary");
                Add(actions, Locale.T("Сменить ключ"), ChangeKey);
                Add(actions, Locale.T("Опубликовать апдейтер"), PublishUpdater);
                status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 8) };
                body.Children.Add(status);
                list = new ListBox { Height = 300, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
                // Per-item checkbox bound to the change itself.
                DataTemplate template = new DataTemplate();
                FrameworkElementFactory box = new FrameworkElementFactory(typeof(CheckBox));
                box.SetBinding(CheckBox.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
                box.SetBinding(ContentControl.ContentProperty, new Binding("Label"));
                template.VisualTree = box; list.ItemTemplate = template;
                body.Children.Add(list); controls.Add(list);
                selection = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
                body.Children.Add(selection);
                Add(selection, Locale.T("Отметить все"), delegate { Mark(true); });
                Add(selection, Locale.T("Снять все"), delegate { Mark(false); });
                StackPanel foot = new StackPanel { Orientation = Orientation.Horizontal };
                body.Children.Add(foot);
                Add(foot, Locale.T("Опубликовать выбранное"), Publish).Style = (Style)Application.Current.FindResource("Primary");
                cancel = new Button { Content = Locale.T("Отменить"), Visibility = Visibility.Collapsed };
                cancel.Click += delegate { if (operation != null) operation.Cancel(); };
                foot.Children.Add(cancel);
                controls.AddRange(new Control[] { folder, extensions, directories });
                // The key is asked for once, when the window opens without one.
                dialog.Loaded += RequireKey;
                // Closing waits for a running operation: the first close cancels it.
                dialog.Closing += delegate (object s, CancelEventArgs e) { if (operation != null) { e.Cancel = true; operation.Cancel(); } };
                dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            }

            internal void Show()
            {
                dialog.ShowDialog();
            }

            Button Add(Panel parent, string text, RoutedEventHandler click)
            {
                Button button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
                button.Click += click;
                parent.Children.Add(button); controls.Add(button);
                return button;
            }

            void Mark(bool value)
            {
                if (changes == null) return;
                foreach (ServerPublisher.Change change in changes) change.Selected = value;
                list.Items.Refresh();
            }

            async void PublishUpdater(object s, RoutedEventArgs e)
            {
                string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelneNor.exe");
                await run(delegate (ServerPublisher server, IProgress<string> progress, CancellationToken token) { return Republish(server, progress, token, executable); });
            }

            /// <summary>Asks for the folder holding the administrator's key and installs it.</summary>
            bool askKey()
            {
                using (Forms.FolderBrowserDialog picker = new Forms.FolderBrowserDialog { Description = Locale.T("Выберите папку, где лежит ключ администратора DrameVex"), ShowNewFolderButton = false })
                {
                    if (picker.ShowDialog() != Forms.DialogResult.OK) return false;
                    try
                    {
                        ServerPublisher.InstallKey(ServerPublisher.FindKey(picker.SelectedPath), beg.AdminKeyFile);
                        status.Text = Locale.T("Ключ администратора: настроен.");
                        return true;
                    }
                    catch (Exception error)
                    {
                        status.Text = Locale.T("Ошибка: ") + error.Message;
                        return false;
                    }
                }
            }

            /// <summary>The client folder as typed (quotes from a pasted path removed); it is
            /// remembered for the next session.</summary>
            string readFolder()
            {
                string value = PublicationRoot(folder.Text);
                if (beg.settings.PublicationFolder != value) beg.SaveFolder(value);
                return value;
            }

            /// <summary>The checked exclusion lists, saved as the updater's lists.</summary>
            ServerPublisher.Policy readPolicy()
            {
                return SavePolicy(extensions.Text, directories.Text);
            }

            void lockUi(bool busy)
            {
                foreach (Control control in controls) control.IsEnabled = !busy;
                cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
