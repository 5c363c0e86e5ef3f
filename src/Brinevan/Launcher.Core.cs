/*
 * Small helpers for the launcher window: they forward update progress to the status line, clear
 * voice UI state in the client folder, match an account against the saved selection, show
 * auto-login status, and drive the update-actions menu toggle.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        private void ShowUpdateProgress(UpdateProgress p)
        {
            SetStatus(p.Title, p.Detail, p.Percent, p.Remaining);
        }

        private void ClearVoiceUiState()
        {
            VoiceUiStateCleanup.Run(clientFolder, null);
        }

        private bool IsSelectedAccount(Account a)
        {
            return a.Id == settings.SelectedAccount;
        }

        private void ShowAutoLoginStatus(string text)
        {
            SetStatus(Locale.T("Автоматический вход"), text, 0, null);
        }

        /// <summary>
        /// A disabled toggle is forced back to unchecked, and unchecking closes the menu. When it
        /// is checked, the version is refreshed first. The checked state is read again after the
        /// await because the menu may have been closed meanwhile. Menu actions are enabled only
        /// when availability is Current.
        /// </summary>
        private async void OnUpdateMenuToggled(object sender, EventArgs args)
        {
            var button = (ToggleButton)sender;
            if (!button.IsEnabled)
            {
                button.IsChecked = false;
                return;
            }
            if (button.IsChecked != true)
            {
                CloseUpdateActions();
                return;
            }
            await RefreshVersionAsync();
            if (button.IsChecked != true) return;
            SetUpdateActionsEnabled(availability == TalroNo.UpdateAvailability.Current);
        }
    }
}
