/*
 * Handles client profile switching, the update-actions popup, tracking of profile-check tasks, and
 * version monitoring. A switch first waits for running profile checks and the support reset. It
 * then swaps storage, settings, accounts and app paths, and resets version state so fresh checks
 * are queued for the new profile. Version checks run when the window loads and then every three
 * hours until it closes. StopVersionCheck bumps a generation counter and cancels any check in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        private async Task SwitchClientAsync(ClientProfile profile)
        {
            // The request is silently ignored for the already active profile, or while any switch,
            // update, login, self-install, support send, error report or support window is active.
            if (profile == ClientProfiles.Active || switchingClient ||
                busy || loginCancellation != null || selfInstalling ||
                supportSending || reportingError || supportWindow != null) return;
            // The next profile's data is loaded before any current state changes. Executable and
            // manifest source are always taken from the profile and the embedded update source,
            // not from saved settings.
            var nextStorage = new Storage(profile.ProfileStorage(profileDataRoot));
            var nextSettings = nextStorage.LoadSettings();
            nextSettings.Executable = profile.Executable;
            nextSettings.ManifestSource = TalroNo.EmbeddedUpdateSource.Url;
            var vaultAvailable = true;
            List<Account> nextAccounts;
            // If accounts cannot be loaded, the switch goes on with an empty list and the vault is
            // marked unavailable, which triggers the notice after the switch.
            try { nextAccounts = nextStorage.LoadAccounts(); }
            catch
            {
                nextAccounts = new List<Account>();
                vaultAvailable = false;
            }

            // The window is disabled and the update menu is closed while the switch awaits.
            switchingClient = true;
            Window.IsEnabled = false;
            SetUpdateActionsEnabled(false);
            try
            {
                await StopProfileChecksAsync();
                await ResetSupportForClientAsync();
                // If the window is closing, this returns before any state is swapped. The finally
                // block still runs.
                if (closed || closeRequested) return;
                nextStorage.SaveSettings(nextSettings);
                ClientProfiles.SaveSelection(profile);
                ClientProfiles.Select(profile.Id);
                clientFolder = profile.ClientRoot(profileApplicationRoot);
                storage = nextStorage;
                settings = nextSettings;
                accounts = nextAccounts;
                this.vaultAvailable = vaultAvailable;
                TalroNo.AppPaths.ClientRoot = clientFolder;
                // UE5 profiles get an empty game directory, and other profiles get "system".
                TalroNo.AppPaths.GameDirectory = profile.IsUe5 ? "" : "system";
                // Clearing the plan and availability, and setting nextSelfCheck to MinValue, makes
                // the next checks start fresh for the new profile.
                plan = null;
                availability = TalroNo.UpdateAvailability.Unknown;
                versionCheckFailed = false;
                nextSelfCheck = DateTime.MinValue;
            }
            finally
            {
                switchingClient = false;
                if (!closed)
                {
                    Window.IsEnabled = true;
                    ApplyLanguage(settings.UiLanguage);
                    ResumeSupportForClient();
                }
                // A close requested during the switch is carried out here.
                if (closeRequested) Window.Close();
            }
            // Reached only when the switch was not cut short by a close.
            if (!vaultAvailable)
                Notice(Locale.T("Хранилище аккаунтов не удалось расшифровать. Исходный accounts.dat сохранён без изменений. Откройте лаунчер под той учётной записью Windows, где аккаунты были сохранены."));
            QueueProfileChecks();
        }

        private void ConfigureUpdateActions()
        {
            var menu = Find<Popup>("UpdateActionsMenu");
            var repair = Find<Button>("RepairClientAction");
            // Focus moves to the Repair action when the menu opens, for keyboard use.
            menu.Opened += (s, e) => repair.Focus();
            // Escape closes an open menu and returns focus to the toggle. It is attached to the
            // popup's child as well because popup content sits in its own visual tree.
            KeyEventHandler escape = (s, e) =>
            {
                if (e.Key != Key.Escape || !menu.IsOpen) return;
                CloseUpdateActions();
                Find<ToggleButton>("UpdateMenuToggle").Focus();
                e.Handled = true;
            };
            Window.PreviewKeyDown += escape;
            menu.Child.PreviewKeyDown += escape;
            // Moving, resizing, state changes, deactivation and closing all close the menu, so the
            // popup never floats away from the window.
            Window.LocationChanged += (s, e) => CloseUpdateActions();
            Window.SizeChanged += (s, e) => CloseUpdateActions();
            Window.StateChanged += (s, e) => CloseUpdateActions();
            Window.Deactivated += (s, e) => CloseUpdateActions();
            Window.Closing += (s, e) => CloseUpdateActions();
        }

        private void CloseUpdateActions()
        {
            // The menu closes by unchecking the toggle, which OnUpdateMenuToggled handles.
            Find<ToggleButton>("UpdateMenuToggle").IsChecked = false;
        }

        private void SetUpdateActionsEnabled(bool value)
        {
            if (!value) CloseUpdateActions();
            Find<ToggleButton>("UpdateMenuToggle").IsEnabled = value;
            Find<Button>("RepairClientAction").IsEnabled = value;
        }

        /// <summary>
        /// Each check registers an unfinished task. EndProfileCheck removes and completes it, so a
        /// drain of profileCheckTasks waits for every running check. Calls must come in pairs, or a
        /// drain may wait forever.
        /// </summary>
        private TaskCompletionSource<bool> BeginProfileCheck()
        {
            var completion = new TaskCompletionSource<bool>();
            profileCheckTasks.Add(completion.Task);
            return completion;
        }

        private void EndProfileCheck(TaskCompletionSource<bool> completion)
        {
            profileCheckTasks.Remove(completion.Task);
            completion.SetResult(true);
        }

        private async Task StopProfileChecksAsync()
        {
            // closeRequested is cleared before the drain starts.
            closeRequested = false;
            await DrainTasksAsync(profileCheckTasks);
        }

        private async Task RunVersionMonitorAsync()
        {
            while (!closed)
            {
                // Checks run every three hours. The first check comes from Window.Loaded, not from
                // this loop.
                await Task.Delay(TimeSpan.FromHours(3));
                if (!closed) await RefreshVersionAsync();
            }
        }

        private void StartVersionMonitoring()
        {
            // While the game runs its launch overlay stays, so the check keeps the last verdict.
            VersionCheck = token => RestoreClosedGame() ? new TalroNo.UpdateService().CheckAsync(GitHubConfig(), token) : Task.FromResult(availability);
            Window.Loaded += async (s, e) => await RefreshVersionAsync();
            // Setting closed ends the monitor loop after its current delay. The timer and any
            // check in flight are stopped.
            Window.Closed += (s, e) =>
            {
                closed = true;
                if (versionTimer != null) versionTimer.Stop();
                StopVersionCheck();
            };
        }

        private void StopVersionCheck()
        {
            versionGeneration++;
            checkingVersion = false;
            if (versionCancellation != null)
            {
                versionCancellation.Cancel();
                versionCancellation = null;
            }
        }

        internal async Task RefreshVersionAsync()
        {
            // The game version check runs first, and the launcher self-update check runs after it
            // finishes.
            await RunVersionCheckAsync(false);
            await RefreshSelfUpdateAsync();
        }

        /// <summary>
        /// Clears every version and self-update state, so the status returns to Unknown.
        /// </summary>
        private void ResetVersionStatus()
        {
            StopVersionCheck();
            StopSelfUpdate();
            nextSelfCheck = DateTime.MinValue;
            availability = TalroNo.UpdateAvailability.Unknown;
            versionCheckFailed = false;
        }

    }
}
