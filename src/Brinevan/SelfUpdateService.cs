using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroNo;

namespace Brinevan
{
    /// <summary>
    /// Finds a newer published updater in the release, downloads it into a work folder of its own
    /// and verifies it. Names no WPF type: the install mode and the self-tests run without WPF.
    /// </summary>
    sealed class SelfUpdateService
    {
        readonly HttpMessageHandler handler;

        /// <summary>A null handler reaches the real release; checks pass one of their own.</summary>
        internal SelfUpdateService(HttpMessageHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>The running updater's version (three parts are set in the project).</summary>
        internal static Version CurrentVersion
        {
            get { return typeof(Program).Assembly.GetName().Version; }
        }

        /// <summary>
        /// Prepared updates and last-error.txt live in the updater's hidden work folder, which
        /// client updates never touch (PathSafety protects it).
        /// </summary>
        internal static string WorkPath(string root, string name)
        {
            return Path.Combine(Path.GetFullPath(root), AppPaths.WorkDirectoryName, "self-update", name);
        }

        /// <summary>
        /// The newest updater-&lt;version&gt;.json above CurrentVersion, its EXE downloaded to a fresh
        /// WorkPath(root, guid)/new.exe and verified; null when nothing newer is published.
        /// </summary>
        internal async Task<PreparedUpdater> PrepareAsync(UpdaterConfig config, string root, CancellationToken token)
        {
            using (GitHubReleaseClient client = GitHubReleaseClient.Create(handler))
            {
                GitHubRelease release = await client.GetReleaseAsync(RepositoryRef.Parse(config.Repository),
                    config.ReleaseTag, null, token).ConfigureAwait(false);
                if (release == null || release.assets == null) return null;
                GitHubAsset manifest = null;
                Version newest = CurrentVersion;
                foreach (GitHubAsset asset in release.assets)
                {
                    string name = asset.name ?? "";
                    if (!name.StartsWith("updater-", StringComparison.Ordinal) ||
                        !name.EndsWith(".json", StringComparison.Ordinal)) continue;
                    Version version = UpdaterRelease.ParseVersion(name.Substring(8, name.Length - 13));
                    if (version != null && version > newest) { newest = version; manifest = asset; }
                }
                if (manifest == null) return null;

                byte[] json = await client.DownloadAssetBytesAsync(manifest, null, token).ConfigureAwait(false);
                UpdaterRelease published = JsonStore.Deserialize<UpdaterRelease>(Encoding.UTF8.GetString(json)) ?? new UpdaterRelease();
                published.Validate();
                // The description must be the one its name promises, so an older build cannot be
                // offered under a newer name.
                if (published.ManifestName != manifest.name)
                    throw new InvalidDataException(Locale.T("Некорректное описание версии апдейтера."));
                GitHubAsset executable = release.assets.FirstOrDefault(asset => asset.name == published.Asset);
                if (executable == null)
                    throw new InvalidDataException(Locale.T("В релизе нет файла апдейтера: ") + published.Asset);

                PreparedUpdater prepared = new PreparedUpdater { Release = published, Directory = WorkPath(root, Guid.NewGuid().ToString("N")) };
                Directory.CreateDirectory(prepared.Directory);
                try
                {
                    await client.DownloadAssetAsync(executable, null, prepared.Candidate, null, token).ConfigureAwait(false);
                    published.Verify(prepared.Candidate);
                }
                catch
                {
                    // A refused or broken download leaves no folder behind.
                    try { Directory.Delete(prepared.Directory, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    throw;
                }
                return prepared;
            }
        }
    }

    /// <summary>What the install step needs, written as install.json beside new.exe.</summary>
    sealed class UpdaterInstallPlan
    {
        /// <summary>Markers count only with this value, so no other attempt's marker is taken.</summary>
        public string Nonce { get; set; }
        /// <summary>The window's process; its EXE is locked until it exits.</summary>
        public int ProcessId { get; set; }
        /// <summary>The EXE that is replaced and started again.</summary>
        public string Target { get; set; }
        /// <summary>The verified new.exe.</summary>
        public string Source { get; set; }
    }

    /// <summary>
    /// The install step. The window writes the plan and starts new.exe in Program's install mode
    /// (Run); that process waits for the window's "commit" marker and its exit, replaces the EXE,
    /// keeps the old one until the new one has started, and starts the launcher again.
    /// </summary>
    static class SelfUpdateInstall
    {
        internal const string Mode = "--install-update";

        /// <summary>The running EXE.</summary>
        internal static string Executable
        {
            get { return Path.GetFullPath(typeof(Program).Assembly.Location); }
        }

        internal static bool SamePath(string first, string second)
        {
            return string.Equals(Path.GetFullPath(first).TrimEnd('\\', '/'),
                Path.GetFullPath(second).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        internal static UpdaterInstallPlan ReadPlan(string file)
        {
            UpdaterInstallPlan plan = JsonStore.Deserialize<UpdaterInstallPlan>(File.ReadAllText(file, Encoding.UTF8));
            if (plan == null || string.IsNullOrEmpty(plan.Nonce))
                throw new InvalidDataException(Locale.T("Некорректный план установки апдейтера."));
            return plan;
        }

        internal static void WritePlan(string file, UpdaterInstallPlan plan)
        {
            JsonStore.SaveAtomic(file, plan);
        }

        /// <summary>A marker is a file named after its step that holds the plan's nonce.</summary>
        internal static void Marker(string folder, string name, string nonce)
        {
            File.WriteAllText(Path.Combine(folder, name), nonce);
        }

        static bool HasMarker(string folder, string name, string nonce)
        {
            string file = Path.Combine(folder, name);
            try { return File.Exists(file) && File.ReadAllText(file) == nonce; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Removes finished installs and downloads nobody will install any more. Only a folder
        /// whose install step has started ("ready") and not ended ("done") may still be in use.
        /// </summary>
        internal static void CleanCompleted(string root)
        {
            string parent = SelfUpdateService.WorkPath(root, "");
            if (!Directory.Exists(parent)) return;
            foreach (string folder in Directory.GetDirectories(parent))
            {
                Guid id;
                if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out id)) continue;
                if (File.Exists(Path.Combine(folder, "ready")) && !File.Exists(Path.Combine(folder, "done"))) continue;
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Starts new.exe in the install mode and returns the plan file once that process runs, so
        /// the window closes only for an EXE that has started.
        /// </summary>
        internal static async Task<string> StartAsync(string planFile, UpdaterInstallPlan plan, CancellationToken token)
        {
            string folder = Path.GetDirectoryName(planFile);
            using (Process process = Process.Start(new ProcessStartInfo(plan.Source, Mode + " \"" + planFile + "\"")
                { UseShellExecute = false, WorkingDirectory = folder }))
            {
                try
                {
                    while (!HasMarker(folder, "ready", plan.Nonce))
                    {
                        if (process.HasExited)
                            throw new InvalidOperationException(Locale.T("Новая версия апдейтера не запустилась."));
                        await Task.Delay(100, token);
                    }
                }
                catch
                {
                    // Without a commit it would only wait for the window to exit.
                    if (!process.HasExited) process.Kill();
                    throw;
                }
            }
            return planFile;
        }

        /// <summary>The install mode: 0 when the new EXE replaced the old one and started.</summary>
        internal static int Run(string planFile)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(planFile));
            UpdaterInstallPlan plan = ReadPlan(planFile);
            try
            {
                Marker(folder, "ready", plan.Nonce);
                // Nothing is replaced unless the window committed; a window that exited without
                // the marker gave the update up.
                while (!HasMarker(folder, "commit", plan.Nonce))
                {
                    if (Exited(plan.ProcessId) && !HasMarker(folder, "commit", plan.Nonce)) return 1;
                    Thread.Sleep(100);
                }
                // The old EXE stays locked until its process ends; a window that does not close
                // within a minute keeps its version.
                for (int wait = 0; !Exited(plan.ProcessId); wait++)
                {
                    if (wait == 600) return 1;
                    Thread.Sleep(100);
                }
                Replace(plan);
                return 0;
            }
            catch (Exception error)
            {
                // This mode has no window: the failure goes where the window's own ones go.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(folder), "last-error.txt"),
                    DateTime.UtcNow.ToString("O") + Environment.NewLine + error);
                return 1;
            }
            finally
            {
                Marker(folder, "done", plan.Nonce);
            }
        }

        static bool Exited(int id)
        {
            try
            {
                using (Process process = Process.GetProcessById(id)) return process.HasExited;
            }
            catch (ArgumentException) { return true; }
            catch (InvalidOperationException) { return true; }
        }

        static void Replace(UpdaterInstallPlan plan)
        {
            string staged = plan.Target + ".new", backup = plan.Target + ".old";
            // Copied beside the target first, so the swap is two renames on one volume.
            File.Copy(plan.Source, staged, true);
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(plan.Target, backup);
            try
            {
                File.Move(staged, plan.Target);
                Start(plan.Target);
            }
            catch
            {
                // The old EXE comes back and runs again when the new one cannot start.
                if (File.Exists(plan.Target)) File.Delete(plan.Target);
                File.Move(backup, plan.Target);
                Start(plan.Target);
                throw;
            }
            File.Delete(backup);
        }

        static void Start(string file)
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) }).Dispose();
        }
    }
}
