using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    /// <summary>One progress step of a client update, as the window's status line shows it.</summary>
    internal sealed class GitHubUpdateProgress
    {
        public string StatusText;
        public string DetailText;
        public double Percentage;
        public string RemainingText;
    }

    /// <summary>A release as read from the update source, with its validated manifest.</summary>
    internal sealed class ReleaseSnapshot
    {
        public GitHubRelease Release;
        public GitHubAsset ManifestAsset;
        public byte[] ManifestBytes;
        public UpdateManifest Manifest;
    }

    /// <summary>
    /// Updates the client from the embedded release: compares the published manifest with the
    /// client folder, downloads and verifies changed files and installs them all or none.
    /// </summary>
    internal sealed class UpdateService
    {
        const string ErrorLogName = "update-error.log";
        static readonly ConditionalWeakTable<Exception, UpdateFailureDetails> Failures =
            new ConditionalWeakTable<Exception, UpdateFailureDetails>();
        readonly Action<GitHubUpdateProgress> progress;
        /// <summary>Opens the connection to the release source; checks point it at their own handler.</summary>
        internal Func<GitHubReleaseClient> Clients = () => new GitHubReleaseClient();

        public UpdateService() : this(null)
        {
        }

        public UpdateService(Action<GitHubUpdateProgress> progress)
        {
            this.progress = progress;
        }

        /// <summary>What support needs to know about a failed file operation.</summary>
        internal sealed class UpdateFailureDetails
        {
            public string Path;
            public string Text;
        }

        void Report(string status, string detail, double percent, string remaining = null)
        {
            if (progress != null)
                progress(new GitHubUpdateProgress { StatusText = status, DetailText = detail, Percentage = percent, RemainingText = remaining });
        }

        /// <summary>
        /// Reads the release and the newest manifest asset in it, and validates the manifest before
        /// anything is compared or downloaded.
        /// </summary>
        internal async Task<ReleaseSnapshot> ReadReleaseAsync(GitHubReleaseClient client, UpdaterConfig config, CancellationToken token)
        {
            GitHubRelease release = await client.GetReleaseAsync(RepositoryRef.Parse(config.Repository), config.ReleaseTag, null, token).ConfigureAwait(false);
            if (release == null)
                throw new InvalidDataException(Brinevan.Locale.T("Release обновления не найден: ") + config.ReleaseTag);
            GitHubAsset asset = FindManifestAsset(release);
            if (asset == null)
                throw new InvalidDataException(Brinevan.Locale.T("В release нет манифеста обновления."));
            byte[] bytes = await client.DownloadAssetBytesAsync(asset, null, token).ConfigureAwait(false);
            UpdateManifest manifest;
            try
            {
                manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new InvalidDataException(Brinevan.Locale.T("Манифест обновления повреждён."), ex);
            }
            ManifestValidator.Validate(manifest);
            return new ReleaseSnapshot { Release = release, ManifestAsset = asset, ManifestBytes = bytes, Manifest = manifest };
        }

        /// <summary>The newest manifest asset by name, or null; the publisher reads the same one.</summary>
        internal static GitHubAsset FindManifestAsset(GitHubRelease release)
        {
            return release.assets.Where(a => AppPaths.IsManifestAssetName(a.name))
                .OrderByDescending(a => a.name, StringComparer.Ordinal).FirstOrDefault();
        }

        internal static bool IsIni(string path)
        {
            return string.Equals(Path.GetExtension(path ?? ""), ".ini", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files the client must receive. Existing INI files are the player's settings and are never
        /// replaced. A normal pass trusts files that the installed manifest already records with the
        /// same hash and still have their size, without opening them; a repair hashes every file.
        /// </summary>
        internal List<UpdateFileRecord> FindChangedFiles(UpdateManifest manifest, CancellationToken token, bool repair)
        {
            return Compare(manifest, token, repair, true);
        }

        internal List<UpdateFileRecord> Compare(UpdateManifest manifest, CancellationToken token, bool repair, bool hashUnknown)
        {
            Dictionary<string, UpdateFileRecord> installed = ReadInstalled();
            var changed = new List<UpdateFileRecord>();
            long total = Math.Max(1, manifest.Files.Sum(f => f.Size)), done = 0;
            foreach (UpdateFileRecord file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                done += file.Size;
                if (ClientFilePolicy.IsExcluded(manifest, file.Path)) continue;
                string local = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, file.Path);
                var info = new FileInfo(local);
                if (!info.Exists)
                {
                    changed.Add(file);
                    continue;
                }
                if (IsIni(file.Path)) continue;
                UpdateFileRecord known;
                bool trusted = installed.TryGetValue(PathSafety.NormalizeRelative(file.Path), out known) &&
                    known.Size == file.Size && string.Equals(known.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase);
                if (info.Length != file.Size)
                {
                    changed.Add(file);
                    continue;
                }
                if (trusted && !repair) continue;
                if (!hashUnknown)
                {
                    changed.Add(file);
                    continue;
                }
                Report(Brinevan.Locale.T("Проверяем файлы"), file.Path, done * 100.0 / total);
                if (!string.Equals(Brinevan.Updater.Hash(local, token), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    changed.Add(file);
            }
            return changed;
        }

        static Dictionary<string, UpdateFileRecord> ReadInstalled()
        {
            var result = new Dictionary<string, UpdateFileRecord>(StringComparer.OrdinalIgnoreCase);
            string path = AppPaths.InstalledManifestPath;
            if (!File.Exists(path)) return result;
            try
            {
                UpdateManifest installed = JsonStore.Deserialize<UpdateManifest>(File.ReadAllText(path, Encoding.UTF8));
                foreach (UpdateFileRecord file in installed?.Files ?? new List<UpdateFileRecord>())
                    result[PathSafety.NormalizeRelative(file.Path)] = file;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is InvalidDataException)
            {
                // A damaged record only costs a full hash comparison, never a wrong skip.
                result.Clear();
            }
            return result;
        }

        /// <summary>Only files the publisher deleted on purpose, and only those still present.</summary>
        internal List<string> FindObsoleteFiles(UpdateManifest manifest)
        {
            var result = new List<string>();
            foreach (string deleted in manifest.DeletedFiles ?? new List<string>())
            {
                string path = PathSafety.NormalizeRelative(deleted);
                if (ClientFilePolicy.IsExcluded(manifest, path)) continue;
                if (File.Exists(PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, path)))
                    result.Add(path);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds files from bundles already on disk (ZIP entries for schema 2, byte ranges for
        /// schema 3) and verifies each one's size and SHA-256.
        /// </summary>
        internal Dictionary<string, string> StageAndVerify(List<UpdateFileRecord> files, string bundles, string staged, CancellationToken token)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var archives = new Dictionary<string, ZipArchive>(StringComparer.Ordinal);
            try
            {
                foreach (UpdateFileRecord file in files)
                {
                    token.ThrowIfCancellationRequested();
                    string target = Brinevan.Updater.SafePath(staged, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        foreach (UpdateChunkRecord chunk in file.Chunks)
                        {
                            string bundle = Brinevan.Updater.SafePath(bundles, chunk.Bundle);
                            if (!string.IsNullOrEmpty(chunk.Entry))
                            {
                                ZipArchive archive;
                                if (!archives.TryGetValue(chunk.Bundle, out archive))
                                    archives[chunk.Bundle] = archive = ZipFile.OpenRead(bundle);
                                ZipArchiveEntry entry = archive.GetEntry(chunk.Entry);
                                if (entry == null || entry.Length != chunk.Size)
                                    throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + file.Path);
                                using (Stream input = entry.Open())
                                    Copy(input, output, chunk.Size, token, file.Path);
                            }
                            else
                            {
                                using (var input = new FileStream(bundle, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    input.Position = chunk.Offset;
                                    Copy(input, output, chunk.Size, token, file.Path);
                                }
                            }
                        }
                    }
                    if (new FileInfo(target).Length != file.Size ||
                        !string.Equals(HashUtil.ComputeSha256(target), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(target);
                        throw new InvalidDataException(Brinevan.Locale.T("SHA-256 или размер не совпал для ") + file.Path);
                    }
                    result[file.Path] = target;
                }
            }
            finally
            {
                foreach (ZipArchive archive in archives.Values) archive.Dispose();
            }
            return result;
        }

        static void Copy(Stream input, Stream output, long size, CancellationToken token, string path)
        {
            byte[] buffer = new byte[1048576];
            while (size > 0)
            {
                token.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, size));
                if (read == 0) throw new EndOfStreamException(path);
                output.Write(buffer, 0, read);
                size -= read;
            }
        }

        /// <summary>
        /// Installs the staged files and removes the deleted ones as one transaction: every
        /// replaced or removed file is first moved to the rollback folder, and any failure puts
        /// all of them back. The installed manifest is written last, so it only advances when the
        /// whole update is in place.
        /// </summary>
        internal static void ApplyTransaction(string root, string installedManifestPath, UpdateManifest manifest,
            List<UpdateFileRecord> files, List<string> deletions, Dictionary<string, string> staged, string rollback)
        {
            Directory.CreateDirectory(rollback);
            // Each step remembers its target and its backup (null when the target did not exist).
            var done = new List<KeyValuePair<string, string>>();
            string target = null, source = null;
            try
            {
                int index = 0;
                foreach (UpdateFileRecord file in files)
                {
                    target = PathSafety.ResolveUnderRoot(root, file.Path);
                    if (!staged.TryGetValue(file.Path, out source))
                        throw new InvalidDataException(Brinevan.Locale.T("Файл не подготовлен к установке: ") + file.Path);
                    string backup = Backup(target, rollback, index++);
                    done.Add(new KeyValuePair<string, string>(target, backup));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string temp = Brinevan.Updater.FileSystemPath(target + "." + Guid.NewGuid().ToString("N") + ".download");
                    try
                    {
                        File.Copy(source, temp, true);
                        Brinevan.Storage.Replace(temp, target);
                    }
                    finally
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
                source = null;
                foreach (string deleted in deletions)
                {
                    target = PathSafety.ResolveUnderRoot(root, deleted);
                    if (!File.Exists(target)) continue;
                    done.Add(new KeyValuePair<string, string>(target, Backup(target, rollback, index++)));
                }
                target = installedManifestPath;
                JsonStore.SaveAtomic(installedManifestPath, manifest);
            }
            catch (Exception ex)
            {
                CaptureFailure("install", target, ex, source);
                for (int i = done.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (File.Exists(done[i].Key)) File.Delete(done[i].Key);
                        if (done[i].Value != null) File.Move(done[i].Value, done[i].Key);
                    }
                    catch (Exception restore)
                    {
                        LogUpdateFailure("rollback", done[i].Key, restore, done[i].Value);
                    }
                }
                if (ex is OperationCanceledException) throw;
                throw new InvalidOperationException(Brinevan.Locale.T("Не удалось установить обновление, прежние файлы восстановлены: ") + ex.Message, ex);
            }
            try
            {
                Directory.Delete(rollback, true);
            }
            catch (IOException)
            {
                // Backups left behind take space but do no harm; the next update reuses the folder.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Moves an existing target into the rollback folder (a rename inside the client's work
        /// folder). Opening it without sharing first proves that no other program holds it.
        /// </summary>
        static string Backup(string target, string rollback, int index)
        {
            if (!File.Exists(target)) return null;
            using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
            string backup = Path.Combine(rollback, index + ".bak");
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(target, backup);
            return backup;
        }

        /// <summary>
        /// Downloads, verifies and installs what the release changes. Part files stay in the cache
        /// after a cancel or failure, so the next run continues where this one stopped.
        /// </summary>
        internal async Task<int> InstallAsync(GitHubReleaseClient client, ReleaseSnapshot snapshot, bool repair, CancellationToken token,
            Action<int> beforeChanges = null)
        {
            UpdateManifest manifest = snapshot.Manifest;
            Report(Brinevan.Locale.T("Проверяем файлы"), manifest.Version ?? "", 0);
            List<UpdateFileRecord> changed = await Task.Run(() => FindChangedFiles(manifest, token, repair), token).ConfigureAwait(false);
            List<string> obsolete = FindObsoleteFiles(manifest);
            if (beforeChanges != null) beforeChanges(changed.Count + obsolete.Count);
            var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var files = new ResumableFiles(client, snapshot.Release, manifest.Source, manifest.ZipIndex);
            long total = Math.Max(1, changed.Sum(f => f.Size));
            long completed = 0;
            DateTime started = DateTime.UtcNow, shown = DateTime.MinValue;
            foreach (UpdateFileRecord file in changed)
            {
                token.ThrowIfCancellationRequested();
                long before = completed;
                Action<double> fraction = part =>
                {
                    // Parts report many times a second; the status line needs a few updates only.
                    if (part < 1 && (DateTime.UtcNow - shown).TotalMilliseconds < 200) return;
                    shown = DateTime.UtcNow;
                    long now = before + (long)(file.Size * Math.Max(0, Math.Min(1, part)));
                    Report(Brinevan.Locale.T("Загрузка обновления"), file.Path, now * 100.0 / total, Remaining(started, now, total));
                };
                staged[file.Path] = await files.PrepareAsync(file, n => { }, fraction, token).ConfigureAwait(false);
                completed += file.Size;
                fraction(1);
            }
            if (changed.Count > 0 || obsolete.Count > 0)
            {
                Brinevan.Updater.EnsureGameClosed(AppPaths.RootDirectory);
                Report(Brinevan.Locale.T("Устанавливаем обновление"), Brinevan.Locale.T("Файлов: ") + (changed.Count + obsolete.Count), 100);
            }
            AppPaths.EnsureWorkDirectory();
            ApplyTransaction(AppPaths.RootDirectory, AppPaths.InstalledManifestPath, manifest, changed, obsolete, staged,
                Path.Combine(AppPaths.WorkDirectory, "rollback"));
            foreach (UpdateFileRecord file in changed) files.Discard(file, true);
            files.Complete();
            Report(Brinevan.Locale.T("Клиент актуален"), Brinevan.Locale.T("Можно запускать игру"), 100);
            return changed.Count + obsolete.Count;
        }

        static string Remaining(DateTime started, long done, long total)
        {
            double seconds = (DateTime.UtcNow - started).TotalSeconds;
            if (done <= 0 || seconds < 2) return null;
            TimeSpan left = TimeSpan.FromSeconds(Math.Min(359999, (total - done) * seconds / done));
            return Brinevan.Locale.T("Осталось ") + (left.TotalHours >= 1 ? ((int)left.TotalHours) + ":" + left.ToString("mm\\:ss") : left.ToString("mm\\:ss"));
        }

        /// <summary>
        /// The version check behind the status line. It reads only the manifest and file sizes, so
        /// it fits the monitor's timeout; hashes are left to the update itself.
        /// </summary>
        internal async Task<UpdateAvailability> CheckAsync(UpdaterConfig config, CancellationToken token)
        {
            using (GitHubReleaseClient client = Clients())
            {
                ReleaseSnapshot snapshot = await ReadReleaseAsync(client, config, token).ConfigureAwait(false);
                return await Task.Run(() => HasPendingChanges(snapshot.Manifest, token)
                    ? UpdateAvailability.Outdated : UpdateAvailability.Current, token).ConfigureAwait(false);
            }
        }

        /// <summary>Whether the manifest has files to install or delete, judged by sizes and the installed manifest only.</summary>
        internal bool HasPendingChanges(UpdateManifest manifest, CancellationToken token)
        {
            return Compare(manifest, token, false, false).Count > 0 || FindObsoleteFiles(manifest).Count > 0;
        }

        /// <summary>
        /// The window's older update path: updates the client from the embedded source in one run
        /// and reports Outdated when it had to install something, so the caller can follow with
        /// the launcher update that belongs to the new client.
        /// </summary>
        internal async Task<UpdateAvailability> RunAsync(Brinevan.L2ChillUpdateOptions options, Brinevan.UpdaterLog log,
            Action<string, string, double, string> status, System.Net.Http.HttpClient http, CancellationToken token)
        {
            if (!SelfHostedSource.IsSourceUrl(options.UpdateUrl))
                throw new InvalidDataException(Brinevan.Locale.T("Источник обновлений не поддерживается: ") + options.UpdateUrl);
            // Progress created here posts to the caller's (window) thread.
            IProgress<GitHubUpdateProgress> shown = new Progress<GitHubUpdateProgress>(p => status(p.StatusText, p.DetailText, p.Percentage, p.RemainingText));
            var worker = new UpdateService(p => shown.Report(p));
            UpdaterConfig config = ConfigStore.Load();
            log.Write("update " + config.Repository + "/" + config.ReleaseTag + (options.CheckOnly ? " (check)" : ""));
            try
            {
                using (GitHubReleaseClient client = Clients())
                {
                    ReleaseSnapshot snapshot = await worker.ReadReleaseAsync(client, config, token).ConfigureAwait(false);
                    await options.Integrity.VerifyReleaseAsync(client, snapshot, options.ExpectedPublicKey, token).ConfigureAwait(false);
                    if (options.CheckOnly)
                        return await Task.Run(() => worker.Compare(snapshot.Manifest, token, false, false).Count > 0
                            ? UpdateAvailability.Outdated : UpdateAvailability.Current, token).ConfigureAwait(false);
                    // A password gate needs the prompt of the main update flow.
                    if (UpdatePasswordVerifier.HasGate(UpdatePasswordVerifier.ReadBuildGate(AppPaths.RootDirectory)))
                        throw new InvalidOperationException(Brinevan.Locale.T("Для этого обновления нужен пароль. Нажмите «Обновить клиент»."));
                    int installed = await worker.InstallAsync(client, snapshot, false, token).ConfigureAwait(false);
                    log.Write("update " + snapshot.Manifest.Version + ": " + installed + " file(s) changed");
                    return installed > 0 ? UpdateAvailability.Outdated : UpdateAvailability.Current;
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                log.Write("update failed: " + ex.Message);
                LogUpdateFailure("l2chill-update", AppPaths.RootDirectory, ex, null, options.InstallRoot);
                throw;
            }
        }

        /// <summary>
        /// Records the failing file's paths and states on the exception (the first record wins, so
        /// an outer phase cannot hide the real file) without writing a log.
        /// </summary>
        internal static void CaptureFailure(string phase, string path, Exception error, string source = null)
        {
            if (error == null || FailureDetails(error) != null) return;
            var text = new StringBuilder();
            text.AppendLine("phase=" + phase);
            text.AppendLine("target=" + path);
            text.AppendLine("targetState=" + State(path));
            if (source != null)
            {
                text.AppendLine("source=" + source);
                text.AppendLine("sourceState=" + State(source));
            }
            try
            {
                Failures.Add(error, new UpdateFailureDetails { Path = path, Text = text.ToString() });
            }
            catch (ArgumentException)
            {
                // Another thread recorded this exception first; its record stands.
            }
        }

        static string State(string path)
        {
            if (string.IsNullOrEmpty(path)) return "none";
            try
            {
                string full = Brinevan.Updater.FileSystemPath(path);
                if (Directory.Exists(full)) return "directory attributes=" + File.GetAttributes(full);
                if (File.Exists(full))
                    return "file size=" + new FileInfo(full).Length + " attributes=" + File.GetAttributes(full);
                return "missing";
            }
            catch (Exception ex)
            {
                return "unknown (" + ex.GetType().Name + ")";
            }
        }

        /// <summary>The first record found along the exception's inner chain, or null.</summary>
        internal static UpdateFailureDetails FailureDetails(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                UpdateFailureDetails details;
                if (Failures.TryGetValue(current, out details)) return details;
            }
            return null;
        }

        /// <summary>
        /// Writes the failure to update-error.log in the updater's work folder, or in fallback when
        /// that cannot be written, and returns the log's path (null when none was written). A
        /// running game is an ordinary notice and leaves no log.
        /// </summary>
        internal static string LogUpdateFailure(string phase, string path, Exception error, string source = null, string fallback = null)
        {
            if (error is Brinevan.GameRunningException || error is OperationCanceledException) return null;
            CaptureFailure(phase, path, error, source);
            UpdateFailureDetails details = FailureDetails(error);
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " phase=" + phase + " path=" + path + Environment.NewLine +
                (details == null ? "" : details.Text) + error + Environment.NewLine + Environment.NewLine;
            FileLog.Write("update/" + phase, path + ": " + error.Message);
            foreach (string folder in new[] { AppPaths.WorkDirectory, fallback })
            {
                if (string.IsNullOrEmpty(folder)) continue;
                try
                {
                    Directory.CreateDirectory(folder);
                    string log = Path.Combine(folder, ErrorLogName);
                    // One failure history per folder, restarted when it grows past 1 MiB.
                    if (File.Exists(log) && new FileInfo(log).Length > 1048576) File.Delete(log);
                    File.AppendAllText(log, entry, Encoding.UTF8);
                    return log;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
                {
                }
            }
            return null;
        }
    }
}
