using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    /// <summary>A client file as the publisher read it: published path, local path, size and hash.</summary>
    internal sealed class LocalFileRecord
    {
        public string RelativePath { get; set; }
        public string FullPath { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        /// <summary>Ticks of the last write, so the quick mode can trust an earlier hash.</summary>
        public long LastWriteTimeUtc { get; set; }
    }

    internal sealed class ClientScanResult
    {
        public List<LocalFileRecord> IncludedFiles { get; set; } = new List<LocalFileRecord>();
        /// <summary>Published paths the exclusion rules kept out of the publication.</summary>
        public List<string> ExcludedPaths { get; set; } = new List<string>();
    }

    /// <summary>A bundle file written for upload under its release asset name.</summary>
    internal sealed class BundleBuild
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
    }

    internal sealed class SyncResult
    {
        public bool WasCurrent { get; set; }
        public string Version { get; set; }
        public int ChangedFiles { get; set; }
        public int DeletedFiles { get; set; }
    }

    /// <summary>
    /// Publishes a client folder to the GitHub release players update from: scans the folder,
    /// keeps what is already published, packs changed files into bundles (schema 2 ZIP entries
    /// or schema 3 raw ranges), asks for a review, uploads bundles and manifest, removes what the
    /// new manifest no longer uses and publishes the release index.
    /// </summary>
    internal sealed class SyncService
    {
        // Far below GitHub's 2 GiB asset limit, and large enough to stay well under 1000 assets.
        const long DefaultBundleSize = 256L * 1024 * 1024;
        const string CacheName = "published-files.json";

        readonly Action<string> log;
        readonly long bundleSize;
        readonly string folder;

        /// <summary>A null handler reaches GitHub; checks pass one of their own.</summary>
        internal HttpMessageHandler Handler;
        /// <summary>Files or bundles done, their total and the current name.</summary>
        internal Action<long, long, string> Progress;

        internal SyncService(Action<string> log, long bundleSize)
        {
            this.log = log;
            this.bundleSize = bundleSize;
        }

        internal SyncService(Action<string> log, string folder) : this(log, DefaultBundleSize)
        {
            this.folder = folder;
        }

        public Task<SyncResult> SyncAsync(UpdaterConfig config, string token, CancellationToken cancellation, Func<int, List<string>, Task<bool>> review)
        {
            return PublishAsync(config, token, null, false, cancellation, review);
        }

        public Task<SyncResult> SyncChangedAsync(UpdaterConfig config, string token, CancellationToken cancellation, Func<int, List<string>, Task<bool>> review)
        {
            return PublishAsync(config, token, null, true, cancellation, review);
        }

        public Task<SyncResult> SyncSelectedAsync(UpdaterConfig config, string token, IEnumerable<string> selected, CancellationToken cancellation, Func<int, List<string>, Task<bool>> review)
        {
            return PublishAsync(config, token, selected, false, cancellation, review);
        }

        void Log(string text)
        {
            if (log != null) log(text);
        }

        void Report(long done, long total, string name)
        {
            if (Progress != null) Progress(done, total, name);
        }

        internal async Task<UpdateManifest> ReadPublishedAsync(GitHubReleaseClient client, GitHubRelease release, string token, CancellationToken cancellation)
        {
            // The same choice as the players' updater: the newest manifest asset by name.
            GitHubAsset asset = UpdateService.FindManifestAsset(release);
            if (asset == null) return null;
            byte[] bytes = await client.DownloadAssetBytesAsync(asset, token, cancellation).ConfigureAwait(false);
            UpdateManifest manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(bytes));
            ManifestValidator.Validate(manifest);
            return manifest;
        }

        internal GitHubReleaseClient CreateClient()
        {
            return GitHubReleaseClient.Create(Handler);
        }

        async Task<SyncResult> PublishAsync(UpdaterConfig config, string token, IEnumerable<string> selected, bool changedOnly, CancellationToken cancellation, Func<int, List<string>, Task<bool>> review)
        {
            RepositoryRef repository = RepositoryRef.Parse(config.Repository);
            ExtensionFilter extensions = new ExtensionFilter(config.ExcludedExtensions);
            DirectoryFilter directories = new DirectoryFilter(config.ExcludedDirectories);
            using (GitHubReleaseClient client = CreateClient())
            {
                Log(Brinevan.Locale.T("Читаем опубликованную версию…"));
                GitHubRelease release = await client.GetReleaseApiAsync(repository, config.ReleaseTag, token, cancellation).ConfigureAwait(false)
                    ?? await client.CreateReleaseAsync(repository, config.ReleaseTag, token, cancellation).ConfigureAwait(false);
                UpdateManifest published = await ReadPublishedAsync(client, release, token, cancellation).ConfigureAwait(false);
                UpdateManifest remote = published ?? new UpdateManifest();

                Log(Brinevan.Locale.T("Проверяем файлы клиента…"));
                ClientScanResult local = selected != null
                    ? ScanSelectedFiles(folder, selected, extensions, directories, cancellation, config.PreserveIni)
                    : ScanFiles(folder, extensions, directories, cancellation, changedOnly, config.PreserveIni);
                HashSet<string> packs = new HashSet<string>(release.assets.Select(a => a.name), StringComparer.Ordinal);
                HashSet<string> localPaths = new HashSet<string>(local.IncludedFiles.Select(f => f.RelativePath), StringComparer.OrdinalIgnoreCase);
                List<UpdateFileRecord> publish = new List<UpdateFileRecord>();
                List<string> deleted = new List<string>();
                // A selection covers part of the client, so it keeps everything else and deletes nothing.
                if (selected != null) RetainUnselectedFiles(remote, localPaths, packs, publish);
                else deleted = RetainOrDeleteMissing(config, remote, localPaths, publish);
                Dictionary<string, UpdateFileRecord> remoteFiles = remote.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
                List<LocalFileRecord> changed = new List<LocalFileRecord>();
                foreach (LocalFileRecord file in local.IncludedFiles)
                {
                    UpdateFileRecord old;
                    // An unchanged file keeps its published chunks while their bundles are still there.
                    if (remoteFiles.TryGetValue(file.RelativePath, out old) && old.Size == file.Size &&
                        string.Equals(old.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase) && old.Chunks.All(c => packs.Contains(c.Bundle)))
                        publish.Add(Clone(old));
                    else changed.Add(file);
                }

                UpdateManifest next = new UpdateManifest
                {
                    SchemaVersion = remote.SchemaVersion,
                    // Fixed width, so the newest manifest is also the highest name.
                    Version = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture),
                    Source = repository.FullName + "/" + config.ReleaseTag,
                    ExcludedExtensions = extensions.Rules,
                    IgnoredDirectories = directories.Rules,
                    PreserveIni = config.PreserveIni,
                    ZipIndex = remote.SchemaVersion == 2
                        ? new Dictionary<string, Dictionary<string, ZipLocation>>(remote.ZipIndex ?? new Dictionary<string, Dictionary<string, ZipLocation>>(), StringComparer.Ordinal)
                        : null
                };
                bool samePolicy = published != null && published.PreserveIni == next.PreserveIni &&
                    string.Join(",", published.ExcludedExtensions ?? new List<string>()) == string.Join(",", next.ExcludedExtensions) &&
                    string.Join(",", published.IgnoredDirectories ?? new List<string>()) == string.Join(",", next.IgnoredDirectories);
                if (changed.Count == 0 && deleted.Count == 0 && samePolicy && publish.Count == remote.Files.Count)
                {
                    Log(Brinevan.Locale.T("Изменений нет."));
                    return new SyncResult { WasCurrent = true, Version = published.Version };
                }
                // Nothing is packed or uploaded before the administrator has seen what players lose.
                if (review != null && !await review(changed.Count, deleted).ConfigureAwait(false))
                    throw new OperationCanceledException();

                string work = Path.Combine(folder, AppPaths.WorkDirectoryName, "publish-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                List<GitHubAsset> uploaded = new List<GitHubAsset>();
                try
                {
                    Log(Brinevan.Locale.T("Собираем пакеты…"));
                    List<BundleBuild> builds = next.SchemaVersion == 2
                        ? BuildZipBundles(changed, publish, work, cancellation, next.ZipIndex)
                        : BuildBundles(changed, publish, work, cancellation);
                    next.Files = publish;
                    HashSet<string> paths = new HashSet<string>(publish.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                    // Earlier deletions stay listed for players who skipped that version.
                    next.DeletedFiles = (remote.DeletedFiles ?? new List<string>()).Concat(deleted)
                        .Where(p => !paths.Contains(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    HashSet<string> used = new HashSet<string>(publish.SelectMany(f => f.Chunks).Select(c => c.Bundle), StringComparer.Ordinal);
                    if (next.ZipIndex != null)
                        foreach (string bundle in next.ZipIndex.Keys.Where(b => !used.Contains(b)).ToList()) next.ZipIndex.Remove(bundle);
                    ManifestValidator.Validate(next);

                    for (int i = 0; i < builds.Count; i++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        Log(Brinevan.Locale.T("Загружаем пакет ") + (i + 1) + " / " + builds.Count);
                        Report(i, builds.Count, builds[i].Name);
                        uploaded.Add(await client.UploadAssetAsync(repository, release, builds[i].Name, builds[i].Path, token, cancellation).ConfigureAwait(false));
                        File.Delete(builds[i].Path);
                    }
                    Report(builds.Count, builds.Count, null);
                    Log(Brinevan.Locale.T("Публикуем манифест…"));
                    string name = AppPaths.GetManifestAssetName(next.Version);
                    await client.UploadBytesAsync(repository, release, name, Encoding.UTF8.GetBytes(JsonStore.Serialize(next)), token, cancellation).ConfigureAwait(false);
                    // The new manifest is live from here on, so its bundles must stay.
                    uploaded.Clear();

                    // Only what the previous manifest used is removed; updater assets and the index stay.
                    HashSet<string> previous = new HashSet<string>(remote.Files.SelectMany(f => f.Chunks).Select(c => c.Bundle), StringComparer.Ordinal);
                    if (remote.ZipIndex != null) previous.UnionWith(remote.ZipIndex.Keys);
                    foreach (GitHubAsset asset in release.assets)
                        if ((AppPaths.IsManifestAssetName(asset.name) || previous.Contains(asset.name)) && !used.Contains(asset.name) && asset.name != name)
                            await client.DeleteAssetAsync(repository, asset.id, token, cancellation).ConfigureAwait(false);
                    Log(Brinevan.Locale.T("Публикуем индекс release…"));
                    await client.PublishReleaseIndexAsync(repository, release, token, cancellation).ConfigureAwait(false);
                }
                catch
                {
                    // Bundles of a publication that never went live would only fill the release.
                    foreach (GitHubAsset asset in uploaded)
                    {
                        try { await client.DeleteAssetAsync(repository, asset.id, token, CancellationToken.None).ConfigureAwait(false); }
                        catch (Exception) { }
                    }
                    throw;
                }
                finally
                {
                    try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                SaveCache(local.IncludedFiles);
                Log(Brinevan.Locale.T("Опубликовано: ") + next.Version);
                return new SyncResult { Version = next.Version, ChangedFiles = changed.Count, DeletedFiles = deleted.Count };
            }
        }

        /// <summary>
        /// Every publishable file under root. Protected and excluded folders are not entered and
        /// linked folders are not followed. The quick mode reuses the hash of the last publication
        /// for a file whose size and write time are unchanged.
        /// </summary>
        internal ClientScanResult ScanFiles(string root, ExtensionFilter extensions, DirectoryFilter directories, CancellationToken token, bool quick, bool preserveIni)
        {
            ClientScanResult result = new ClientScanResult();
            List<KeyValuePair<string, string>> found = FindFiles(root, extensions, directories, token, preserveIni, result);
            Dictionary<string, LocalFileRecord> cache = quick ? LoadCache() : new Dictionary<string, LocalFileRecord>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < found.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                Report(i, found.Count, found[i].Key);
                FileInfo info = new FileInfo(found[i].Value);
                LocalFileRecord known;
                if (cache.TryGetValue(found[i].Key, out known) && known.Size == info.Length && known.LastWriteTimeUtc == info.LastWriteTimeUtc.Ticks && HashUtil.IsSha256(known.Sha256))
                    result.IncludedFiles.Add(new LocalFileRecord { RelativePath = found[i].Key, FullPath = info.FullName, Size = known.Size, Sha256 = known.Sha256, LastWriteTimeUtc = known.LastWriteTimeUtc });
                else result.IncludedFiles.Add(Read(found[i].Value, found[i].Key));
            }
            return result;
        }

        /// <summary>Published path and local path of every publishable file; excluded ones go to result.ExcludedPaths.</summary>
        internal static List<KeyValuePair<string, string>> FindFiles(string root, ExtensionFilter extensions, DirectoryFilter directories, CancellationToken token, bool preserveIni, ClientScanResult result)
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            Stack<string> pending = new Stack<string>();
            pending.Push(Path.GetFullPath(root));
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string current = pending.Pop();
                foreach (string directory in Directory.GetDirectories(current))
                {
                    string relative = PathSafety.MakeRelative(root, directory);
                    if (PathSafety.IsProtectedUpdaterPath(relative)) continue;
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
                        directories.IsDirectoryExcluded(relative) || directories.IsDirectoryExcluded(AppPaths.PublishedGamePath(relative)))
                        result.ExcludedPaths.Add(AppPaths.PublishedGamePath(relative));
                    else pending.Push(directory);
                }
                foreach (string file in Directory.GetFiles(current))
                {
                    string relative = PathSafety.MakeRelative(root, file);
                    string published = AppPaths.PublishedGamePath(relative);
                    if (PathSafety.IsProtectedUpdaterPath(relative)) continue;
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 || IsExcluded(relative, published, preserveIni, extensions, directories))
                        result.ExcludedPaths.Add(published);
                    else found.Add(new KeyValuePair<string, string>(published, file));
                }
            }
            return found;
        }

        /// <summary>
        /// Hashes exactly the selected files, never enumerating anything else. Anything that
        /// cannot be published (outside the root, the updater's files, excluded, behind a link,
        /// two files for one published path) rejects the whole selection, and a missing or
        /// unreadable file aborts rather than being left out.
        /// </summary>
        internal ClientScanResult ScanSelectedFiles(string root, IEnumerable<string> selected, ExtensionFilter extensions, DirectoryFilter directories, CancellationToken token, bool preserveIni)
        {
            token.ThrowIfCancellationRequested();
            // Folders at or above the root are not checked, so the root itself may be a link.
            string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            ClientScanResult result = new ClientScanResult();
            Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in selected)
            {
                token.ThrowIfCancellationRequested();
                string full = Path.GetFullPath(item);
                string relative = PathSafety.MakeRelative(root, full);
                string published = AppPaths.PublishedGamePath(relative);
                string known;
                if (seen.TryGetValue(published, out known))
                {
                    // The same file picked twice (Windows paths ignore case) counts once.
                    if (string.Equals(known, full, StringComparison.OrdinalIgnoreCase)) continue;
                    throw new InvalidDataException(Brinevan.Locale.T("Два выбранных файла публикуются под одним путём: ") + published);
                }
                if (PathSafety.IsProtectedUpdaterPath(relative) || PathSafety.IsProtectedUpdaterPath(published) ||
                    IsExcluded(relative, published, preserveIni, extensions, directories))
                    throw new InvalidDataException(Brinevan.Locale.T("Этот файл нельзя публиковать: ") + relative);
                for (string current = full; current != null && current.Length >= top.Length; current = Path.GetDirectoryName(current))
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException(Brinevan.Locale.T("Файл находится за ссылкой на другую папку: ") + relative);
                }
                seen.Add(published, full);
                result.IncludedFiles.Add(Read(full, published));
            }
            if (result.IncludedFiles.Count == 0) throw new InvalidDataException(Brinevan.Locale.T("Не выбраны файлы для публикации."));
            return result;
        }

        static bool IsExcluded(string relative, string published, bool preserveIni, ExtensionFilter extensions, DirectoryFilter directories)
        {
            return ClientFilePolicy.IsExcluded(relative, preserveIni, extensions, directories) ||
                ClientFilePolicy.IsExcluded(published, preserveIni, extensions, directories);
        }

        static LocalFileRecord Read(string full, string published)
        {
            // Size and hash come from one open stream, so they describe the same bytes.
            using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                long size = stream.Length;
                string hash = HashUtil.ToHex(sha.ComputeHash(stream));
                return new LocalFileRecord { RelativePath = published, FullPath = full, Size = size, Sha256 = hash, LastWriteTimeUtc = File.GetLastWriteTimeUtc(full).Ticks };
            }
        }

        Dictionary<string, LocalFileRecord> LoadCache()
        {
            Dictionary<string, LocalFileRecord> cache = new Dictionary<string, LocalFileRecord>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(folder, AppPaths.WorkDirectoryName, CacheName);
            try
            {
                if (File.Exists(path))
                    foreach (LocalFileRecord record in JsonStore.Deserialize<List<LocalFileRecord>>(File.ReadAllText(path, Encoding.UTF8)) ?? new List<LocalFileRecord>())
                        if (record != null && record.RelativePath != null) cache[record.RelativePath] = record;
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                // A damaged cache only means every file is hashed again.
            }
            return cache;
        }

        void SaveCache(List<LocalFileRecord> files)
        {
            Dictionary<string, LocalFileRecord> cache = LoadCache();
            foreach (LocalFileRecord file in files) cache[file.RelativePath] = file;
            string path = Path.Combine(folder, AppPaths.WorkDirectoryName, CacheName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            JsonStore.SaveAtomic(path, cache.Values.ToList());
        }

        /// <summary>
        /// Published files missing from the local set: with DeleteMissingFiles they become
        /// deletions, except INI defaults and files under excluded folders, which are kept, as is
        /// everything without the opt-in.
        /// </summary>
        internal static List<string> RetainOrDeleteMissing(UpdaterConfig config, UpdateManifest manifest, HashSet<string> localPaths, List<UpdateFileRecord> publish)
        {
            DirectoryFilter directories = new DirectoryFilter(config.ExcludedDirectories);
            List<string> deleted = new List<string>();
            foreach (UpdateFileRecord file in manifest.Files)
            {
                if (localPaths.Contains(file.Path)) continue;
                if (!config.DeleteMissingFiles || UpdateService.IsIni(file.Path) || directories.IsFilePathExcluded(file.Path) ||
                    directories.IsFilePathExcluded(AppPaths.LocalGamePath(file.Path)))
                    publish.Add(Clone(file));
                else deleted.Add(file.Path);
            }
            return deleted;
        }

        /// <summary>
        /// Copies every published file outside the selection, present locally or not. Each of
        /// their bundles must still be in the release, or the selection would drop the file.
        /// </summary>
        internal static void RetainUnselectedFiles(UpdateManifest remote, HashSet<string> selectedPaths, HashSet<string> sourcePacks, List<UpdateFileRecord> retained)
        {
            foreach (UpdateFileRecord file in remote.Files)
            {
                if (selectedPaths.Contains(file.Path)) continue;
                foreach (UpdateChunkRecord chunk in file.Chunks)
                    if (!sourcePacks.Contains(chunk.Bundle))
                        throw new InvalidDataException(Brinevan.Locale.T("В release отсутствует пакет ") + chunk.Bundle);
                retained.Add(Clone(file));
            }
        }

        static UpdateFileRecord Clone(UpdateFileRecord file)
        {
            // A JSON round trip copies the record and every chunk, so later edits never reach the source.
            return JsonStore.Deserialize<UpdateFileRecord>(JsonStore.Serialize(file));
        }

        /// <summary>Schema 2: chunks become entries of ZIP bundles; zipIndex (if any) gains the new bundles.</summary>
        internal List<BundleBuild> BuildZipBundles(List<LocalFileRecord> files, List<UpdateFileRecord> publish, string work, CancellationToken token, Dictionary<string, Dictionary<string, ZipLocation>> zipIndex)
        {
            return Pack(files, publish, work, token, true, zipIndex);
        }

        /// <summary>Schema 3: chunks are raw byte ranges of .bin bundles.</summary>
        internal List<BundleBuild> BuildBundles(List<LocalFileRecord> files, List<UpdateFileRecord> publish, string work, CancellationToken token)
        {
            return Pack(files, publish, work, token, false, null);
        }

        List<BundleBuild> Pack(List<LocalFileRecord> files, List<UpdateFileRecord> publish, string work, CancellationToken token, bool zip, Dictionary<string, Dictionary<string, ZipLocation>> zipIndex)
        {
            List<BundleBuild> builds = new List<BundleBuild>();
            // A fresh prefix keeps new bundle names apart from every asset already in the release.
            string prefix = "pack-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "-";
            byte[] buffer = new byte[1024 * 1024];
            FileStream output = null;
            ZipArchive archive = null;
            long filled = 0;
            int entries = 0;
            try
            {
                for (int f = 0; f < files.Count; f++)
                {
                    LocalFileRecord file = files[f];
                    token.ThrowIfCancellationRequested();
                    Report(f, files.Count, file.RelativePath);
                    UpdateFileRecord record = new UpdateFileRecord { Path = file.RelativePath, Size = file.Size, Sha256 = file.Sha256 };
                    using (FileStream input = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                    using (SHA256 sha = SHA256.Create())
                    {
                        long left = file.Size;
                        while (left > 0)
                        {
                            if (output == null || filled >= bundleSize)
                            {
                                Close(builds, ref output, ref archive, zipIndex);
                                string name = prefix + builds.Count.ToString("D4") + (zip ? ".zip" : ".bin");
                                builds.Add(new BundleBuild { Name = name, Path = Brinevan.Updater.SafePath(work, name) });
                                output = new FileStream(builds[builds.Count - 1].Path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                                if (zip) archive = new ZipArchive(output, ZipArchiveMode.Create, true);
                                filled = 0;
                            }
                            long take = Math.Min(left, bundleSize - filled);
                            UpdateChunkRecord chunk = new UpdateChunkRecord { Bundle = builds[builds.Count - 1].Name, Size = take };
                            if (zip)
                            {
                                chunk.Entry = "files/" + (entries++) + ".bin";
                                using (Stream entry = archive.CreateEntry(chunk.Entry, CompressionLevel.Optimal).Open())
                                    Copy(input, entry, sha, take, buffer, token, file);
                            }
                            else
                            {
                                chunk.Offset = output.Position;
                                Copy(input, output, sha, take, buffer, token, file);
                            }
                            record.Chunks.Add(chunk);
                            filled += take;
                            left -= take;
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        // The scan's hash goes into the manifest, so the packed bytes must be the same.
                        if (input.ReadByte() != -1 || !string.Equals(HashUtil.ToHex(sha.Hash), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException(Brinevan.Locale.T("Файл изменился во время публикации: ") + file.RelativePath);
                    }
                    int index = publish.FindIndex(r => string.Equals(r.Path, record.Path, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0) publish[index] = record;
                    else publish.Add(record);
                }
                Close(builds, ref output, ref archive, zipIndex);
            }
            finally
            {
                if (archive != null) archive.Dispose();
                if (output != null) output.Dispose();
            }
            return builds;
        }

        static void Copy(Stream input, Stream output, SHA256 sha, long size, byte[] buffer, CancellationToken token, LocalFileRecord file)
        {
            while (size > 0)
            {
                token.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, size));
                if (read == 0) throw new InvalidDataException(Brinevan.Locale.T("Файл изменился во время публикации: ") + file.RelativePath);
                sha.TransformBlock(buffer, 0, read, buffer, 0);
                output.Write(buffer, 0, read);
                size -= read;
            }
        }

        static void Close(List<BundleBuild> builds, ref FileStream output, ref ZipArchive archive, Dictionary<string, Dictionary<string, ZipLocation>> zipIndex)
        {
            if (output == null) return;
            if (archive != null) { archive.Dispose(); archive = null; }
            BundleBuild build = builds[builds.Count - 1];
            output.Flush(true);
            build.Size = output.Length;
            if (zipIndex != null && build.Name.EndsWith(".zip", StringComparison.Ordinal)) zipIndex[build.Name] = ReadZipIndex(output);
            output.Dispose();
            output = null;
        }

        /// <summary>
        /// Where each entry's data lies in a finished bundle, read from its central directory and
        /// local headers, so players can fetch an entry without reading the directory first.
        /// </summary>
        static Dictionary<string, ZipLocation> ReadZipIndex(FileStream zip)
        {
            Dictionary<string, ZipLocation> result = new Dictionary<string, ZipLocation>(StringComparer.Ordinal);
            using (BinaryReader reader = new BinaryReader(zip, Encoding.UTF8, true))
            {
                // The bundles carry no archive comment, so the end record is the last 22 bytes.
                zip.Position = zip.Length - 22;
                if (reader.ReadUInt32() != 0x06054b50) throw new InvalidDataException(Brinevan.Locale.T("Некорректный ZIP-пакет."));
                zip.Position += 6;
                int count = reader.ReadUInt16();
                zip.Position += 4;
                long directory = reader.ReadUInt32();
                for (int i = 0; i < count; i++)
                {
                    zip.Position = directory;
                    if (reader.ReadUInt32() != 0x02014b50) throw new InvalidDataException(Brinevan.Locale.T("Некорректный ZIP-пакет."));
                    zip.Position += 6;
                    ZipLocation location = new ZipLocation { Method = reader.ReadUInt16() };
                    zip.Position += 8;
                    location.Length = reader.ReadUInt32();
                    location.Size = reader.ReadUInt32();
                    int nameLength = reader.ReadUInt16(), extraLength = reader.ReadUInt16(), commentLength = reader.ReadUInt16();
                    zip.Position += 8;
                    long header = reader.ReadUInt32();
                    string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                    directory = zip.Position + extraLength + commentLength;
                    // The local header's name and extra field may differ in length from the central copy.
                    zip.Position = header + 26;
                    location.Offset = header + 30 + reader.ReadUInt16() + reader.ReadUInt16();
                    result[name] = location;
                }
            }
            return result;
        }
    }
}
