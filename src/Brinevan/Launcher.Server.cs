using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TalroNo;
using Forms = System.Windows.Forms;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        /// <summary>
        /// The state and helpers that the server publication handlers (Launcher.ServerHandlers) act on.
        /// The admin panel (ShowGitHubAdmin) does the server publication, so nothing builds this window.
        /// </summary>
#pragma warning disable CS0649
        sealed partial class Server
        {
            readonly Launcher launcher;
            readonly Window dialog;
            readonly TextBox folder, extensions, directories;
            readonly TextBlock status;
            readonly ListBox list;
            readonly StackPanel selection;
            readonly Button cancel;
            readonly List<Control> controls = new List<Control>();
            List<ServerPublisher.Change> changes;
            CancellationTokenSource operation;

            /// <summary>Asks for the folder holding the administrator's key and installs it.</summary>
            bool askKey()
            {
                using (Forms.FolderBrowserDialog picker = new Forms.FolderBrowserDialog { Description = Locale.T("Выберите папку, где лежит ключ администратора DrameVex"), ShowNewFolderButton = false })
                {
                    if (picker.ShowDialog() != Forms.DialogResult.OK) return false;
                    try
                    {
                        ServerPublisher.InstallKey(ServerPublisher.FindKey(picker.SelectedPath), launcher.AdminKeyFile);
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
                if (launcher.settings.PublicationFolder != value) launcher.SaveFolder(value);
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
