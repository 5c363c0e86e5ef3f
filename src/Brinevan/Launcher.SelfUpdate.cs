using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        /// <summary>
        /// Writes install.json beside new.exe and starts the new EXE in the install mode. The
        /// returned plan file is committed by RefreshSelfUpdateAsync just before the window closes.
        /// </summary>
        Task<string> StartSelfUpdate(PreparedUpdater prepared, CancellationToken token)
        {
            string planFile = Path.Combine(prepared.Directory, "install.json");
            UpdaterInstallPlan plan;
            using (Process current = Process.GetCurrentProcess())
            {
                plan = new UpdaterInstallPlan
                {
                    Nonce = Guid.NewGuid().ToString("N"),
                    ProcessId = current.Id,
                    Target = SelfUpdateInstall.Executable,
                    Source = prepared.Candidate
                };
            }
            SelfUpdateInstall.WritePlan(planFile, plan);
            return SelfUpdateInstall.StartAsync(planFile, plan, token);
        }

        /// <summary>
        /// The client update needs a newer updater: it is fetched and verified now, and the
        /// self-update tick installs it as soon as the window is idle again.
        /// </summary>
        async Task InstallSelfForClientUpdate(HttpClient http, CancellationToken token)
        {
            // A check already running fills pendingSelfUpdate itself.
            if (CheckSelfUpdate == null || selfChecking || selfInstalling) return;
            if (pendingSelfUpdate == null)
            {
                selfChecking = true;
                try { pendingSelfUpdate = await CheckSelfUpdate(token); }
                finally { selfChecking = false; }
            }
            if (pendingSelfUpdate == null)
                throw new InvalidDataException(Locale.T("Клиенту нужна новая версия апдейтера, но она ещё не опубликована."));
            SetStatus(Locale.T("Обновляем апдейтер"), Locale.T("Сейчас он закроется и откроется снова"), 0);
        }
    }
}
