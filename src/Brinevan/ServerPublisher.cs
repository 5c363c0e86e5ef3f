using System;
using System.Collections.Generic;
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
    /// Compares a client folder with the build published on the update server and publishes the
    /// chosen changes with the administrator's key. The server keeps a backup of everything a
    /// publication overwrites or removes; its "recover" command puts the last backup back.
    /// Names no WPF type: the --server-admin-probe and --recover modes run it under Mono.
    /// </summary>
    internal sealed class ServerPublisher
    {
        /// <summary>The address the admin panel shows. TALRONO_UPDATE_SERVER points the publisher
        /// at another server, such as the stand-in on this machine.</summary>
        internal const string DefaultAddress = "http://203.0.113.10/";
        internal const string AddressVariable = "TALRONO_UPDATE_SERVER";
        /// <summary>The administrator's key file, as Launcher.AdminKeyFile names it.</summary>
        internal const string KeyFileName = "upload_key";

        internal enum Statuses { Changed, New, Delete }
        internal enum PublishVisibility { Visible, NotVisible }

        internal sealed class Change
        {
            public string Path { get; set; }
            public string RelativePath { get { return Path; } }
            public string Full { get; set; }
            public string Hash { get; set; }
            public long Size { get; set; }
            public Statuses Status { get; set; }
            public bool Delete { get { return Status == Statuses.Delete; } }
            public bool Selected { get; set; }
            /// <summary>The publication whose backup brought this server file back, if any.</summary>
            public string Recovery { get; set; }
            public string Label
            {
                get
                {
                    string kind = Status == Statuses.Delete ? Locale.T("Удалить: ") : Status == Statuses.New ? Locale.T("Новый: ") : Locale.T("Изменён: ");
                    return kind + Path + (Delete ? "" : " · " + (Size + 1023) / 1024 + Locale.T(" КБ"))
                        + (Recovery == null ? "" : Locale.T(" (восстановлен из резервной копии)"));
                }
            }
        }

        internal sealed class LocalFile
        {
            public string Path { get; set; }
            public string Full { get; set; }
            public long Size { get; set; }
            public string Hash { get; set; }
        }

        internal sealed class PublishResult
        {
            public int Published { get; set; }
            public int Deleted { get; set; }
        }

        internal sealed class UpdaterOutcome
        {
            public bool TagSaved { get; set; }
            public string Message { get; set; }
            public PublishVisibility Visibility { get; set; }
            public string MirrorError { get; set; }
        }

        /// <summary>The exclusion lists as the administrator typed them; Parse checks and
        /// normalizes them.</summary>
        internal sealed class Policy
        {
            public string ExcludedExtensions { get; set; }
            public string ExcludedDirectories { get; set; }
            public List<string> IgnoredDirectories { get { return new DirectoryFilter(ExcludedDirectories).Rules; } }

            internal static Policy Parse(string extensions, string directories)
            {
                // DirectoryFilter refuses folder rules with "..", colons or bad names.
                ExtensionFilter ext = new ExtensionFilter(extensions);
                DirectoryFilter dirs = new DirectoryFilter(directories);
                foreach (string rule in ext.Rules)
                    if (rule.Length < 2 || rule.Substring(1).Any(c => c < ' ' || "\\/:*?\"<>|. ".IndexOf(c) >= 0))
                        throw new InvalidDataException(Locale.T("Недопустимое расширение: ") + rule);
                return new Policy { ExcludedExtensions = string.Join(", ", ext.Rules), ExcludedDirectories = string.Join(", ", dirs.Rules) };
            }

            /// <summary>True for files that are never published: the updater's own files, keys and
            /// what the lists exclude (only the latter when ownFiles is false). Paths the rules
            /// cannot read are kept, so that InvalidClientFiles reports them.</summary>
            internal Func<string, bool> Skips(bool ownFiles = true)
            {
                ExtensionFilter ext = new ExtensionFilter(ExcludedExtensions);
                DirectoryFilter dirs = new DirectoryFilter(ExcludedDirectories);
                return path =>
                {
                    try { return ownFiles && (PathSafety.IsProtectedUpdaterPath(path) || IsKeyFile(path)) || ClientFilePolicy.IsExcluded(path, false, ext, dirs); }
                    catch (Exception error) when (error is InvalidDataException || error is ArgumentException) { return false; }
                };
            }
        }

        readonly string keySource;
        readonly string root;
        Policy policy;
        // Found and read at the first request, not again for every file of a publication.
        string key;

        /// <summary>A key file, or a client folder that holds its key (then it is also the
        /// folder that is compared and published).</summary>
        internal ServerPublisher(string source)
        {
            keySource = source;
            if (Directory.Exists(source)) root = Path.GetFullPath(source);
        }

        internal static string Address
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(AddressVariable);
                return (String.IsNullOrWhiteSpace(value) ? DefaultAddress : value.Trim()).TrimEnd('/') + "/";
            }
        }

        internal static bool ValidPolicy(string extensions, string directories)
        {
            try { Policy.Parse(extensions, directories); return true; }
            catch (Exception) { return false; }
        }

        internal static bool IsKeyFile(string path)
        {
            string name = Path.GetFileName(path.Replace('\\', '/'));
            return name.Equals(KeyFileName, StringComparison.OrdinalIgnoreCase) || name.EndsWith(".key", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The key file itself, or the one key in a folder: upload_key first, else a
        /// single *.key file.</summary>
        internal static string FindKey(string source)
        {
            if (String.IsNullOrWhiteSpace(source)) throw new DirectoryNotFoundException(Locale.T("Не указана папка с ключом администратора."));
            if (File.Exists(source)) { ReadKey(source); return Path.GetFullPath(source); }
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException(Locale.T("Папка с ключом не найдена: ") + source);
            string named = Path.Combine(source, KeyFileName);
            string[] found = File.Exists(named) ? new[] { named }
                : Directory.GetFiles(source).Where(f => f.EndsWith(".key", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (found.Length == 0) throw new FileNotFoundException(Locale.T("В папке нет ключа администратора: ") + source);
            if (found.Length > 1) throw new InvalidDataException(Locale.T("В папке несколько ключей, оставьте один: ") + source);
            ReadKey(found[0]);
            return Path.GetFullPath(found[0]);
        }

        internal static bool HasKey(string source)
        {
            try { FindKey(source); return true; }
            catch (Exception) { return false; }
        }

        static string ReadKey(string file)
        {
            string key = File.ReadAllText(file).Trim();
            // The key travels in a request header: one line of visible ASCII.
            if (key.Length < 16 || key.Any(c => c < '!' || c > '~'))
                throw new InvalidDataException(Locale.T("Файл не похож на ключ администратора: ") + Path.GetFileName(file));
            return key;
        }

        /// <summary>Copies a checked key to the place the launcher reads it from.</summary>
        internal static void InstallKey(string key, string destination)
        {
            string text = ReadKey(key);
            string full = Path.GetFullPath(destination);
            if (String.Equals(Path.GetFullPath(key), full, StringComparison.OrdinalIgnoreCase)) return;
            Storage.WriteAtomic(full, Encoding.UTF8.GetBytes(text + "\n"));
        }

        string Send(HttpMethod method, string path, HttpContent content, CancellationToken token)
        {
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (HttpRequestMessage request = new HttpRequestMessage(method, Address + path) { Content = content })
            {
                request.Headers.Add("X-Admin-Key", key ?? (key = ReadKey(FindKey(keySource))));
                using (HttpResponseMessage response = client.SendAsync(request, token).GetAwaiter().GetResult())
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException(Locale.T("Сервер обновлений отказал: ") + (int)response.StatusCode + " " + body.Trim());
                    return body;
                }
            }
        }

        static string Escape(string path)
        {
            return string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        static void Report(IProgress<string> progress, string text)
        {
            if (progress != null) progress.Report(text);
        }

        static string Text(Dictionary<string, object> entry, string name)
        {
            object value;
            return entry != null && entry.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : null;
        }

        /// <summary>A server command ("status", "recover"); returns the server's reply.</summary>
        internal string Command(string name, CancellationToken token)
        {
            return Send(HttpMethod.Post, "command/" + Uri.EscapeDataString(name), null, token);
        }

        /// <summary>The published build: relative path to its size, sha256 and, for a file a
        /// recovery brought back, "recovered".</summary>
        internal Dictionary<string, Dictionary<string, object>> Published(CancellationToken token)
        {
            string json = Send(HttpMethod.Get, "published", null, token);
            return JsonStore.Deserialize<Dictionary<string, Dictionary<string, object>>>(json)
                ?? new Dictionary<string, Dictionary<string, object>>();
        }

        /// <summary>Every publishable file under root with its SHA-256. The cache (path, size,
        /// write time, hash) spares rehashing unchanged files; a null cachePath hashes all.</summary>
        internal static List<LocalFile> Scan(string root, Policy policy, string cachePath, Action<string> progress, CancellationToken token)
        {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException(Locale.T("Папка клиента не найдена: ") + root);
            Func<string, bool> skips = policy.Skips();
            Dictionary<string, string[]> cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            if (cachePath != null && File.Exists(cachePath))
                foreach (string line in File.ReadAllLines(cachePath))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length == 4) cache[parts[3]] = parts;
                }
            string[] all = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            List<LocalFile> files = new List<LocalFile>();
            List<string> lines = new List<string>();
            for (int i = 0; i < all.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                string relative = all[i].Substring(root.Length + 1).Replace('\\', '/');
                if (skips(relative)) continue;
                FileInfo info = new FileInfo(all[i]);
                string size = info.Length.ToString(), time = info.LastWriteTimeUtc.Ticks.ToString();
                string[] cached;
                string hash = cache.TryGetValue(relative, out cached) && cached[1] == size && cached[2] == time ? cached[0] : HashUtil.ComputeSha256(all[i]);
                files.Add(new LocalFile { Path = relative, Full = all[i], Size = info.Length, Hash = hash });
                lines.Add(hash + "\t" + size + "\t" + time + "\t" + relative);
                if (progress != null && (i % 200 == 0 || i == all.Length - 1))
                    progress(Locale.T("Проверка файлов: ") + (i + 1) + " / " + all.Length);
            }
            if (cachePath != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath)));
                File.WriteAllLines(cachePath, lines);
            }
            return files;
        }

        /// <summary>New and changed local files (selected), and server files missing locally
        /// (not selected: deleting is the administrator's choice).</summary>
        internal static List<Change> Compare(List<LocalFile> files, Dictionary<string, Dictionary<string, object>> published, Policy policy)
        {
            Dictionary<string, Dictionary<string, object>> remote = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in published) remote[pair.Key] = pair.Value;
            List<Change> changes = new List<Change>();
            foreach (LocalFile file in files)
            {
                Dictionary<string, object> entry;
                bool known = remote.TryGetValue(file.Path, out entry);
                if (known && String.Equals(Text(entry, "sha256"), file.Hash, StringComparison.OrdinalIgnoreCase)) continue;
                changes.Add(new Change { Path = file.Path, Full = file.Full, Size = file.Size, Hash = file.Hash, Status = known ? Statuses.Changed : Statuses.New, Selected = true });
            }
            HashSet<string> local = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            Func<string, bool> skips = policy.Skips();
            foreach (var pair in published)
                if (!local.Contains(pair.Key) && !skips(pair.Key))
                    changes.Add(new Change { Path = pair.Key, Hash = Text(pair.Value, "sha256"), Status = Statuses.Delete, Recovery = Text(pair.Value, "recovered") });
            return changes.OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Compares this publisher's client folder with the server. fullCheck rehashes
        /// every file instead of trusting the hash cache.</summary>
        internal Task<List<Change>> Compare(Policy policy, bool fullCheck, IProgress<string> progress, CancellationToken token)
        {
            if (root == null) throw new InvalidOperationException(Locale.T("Не указана папка клиента."));
            this.policy = policy;
            return Task.Run(() =>
            {
                Report(progress, Locale.T("Читаем опубликованную версию…"));
                var remote = Published(token);
                // The cache sits in the updater's work folder, which is never published.
                string cache = fullCheck ? null : Path.Combine(root, AppPaths.WorkDirectoryName, "admin-hash-cache.txt");
                return Compare(Scan(root, policy, cache, text => Report(progress, text), token), remote, policy);
            }, token);
        }

        /// <summary>Paths that must not go to players, joined by ", "; empty when all are fine.
        /// Players' updaters refuse unsafe paths, keys and the updater's own files never leave
        /// this machine, and an upload needs its file.</summary>
        internal string InvalidClientFiles(IEnumerable<Change> changes)
        {
            List<string> invalid = new List<string>();
            foreach (Change change in changes)
            {
                bool bad;
                try
                {
                    bad = PathSafety.NormalizeRelative(change.Path) != change.Path || PathSafety.IsProtectedUpdaterPath(change.Path) || IsKeyFile(change.Path);
                    Updater.SafePath(root ?? Path.GetTempPath(), change.Path);
                }
                catch (Exception error) when (error is InvalidDataException || error is ArgumentException) { bad = true; }
                if (!bad && !change.Delete) bad = change.Full == null || !File.Exists(change.Full);
                if (bad) invalid.Add(change.Path);
            }
            return string.Join(", ", invalid);
        }

        /// <summary>The policy of the last comparison, else the one saved in TalroNo.json.</summary>
        Policy CurrentPolicy()
        {
            if (policy != null) return policy;
            UpdaterConfig config = ConfigStore.Load();
            return policy = Policy.Parse(config.ExcludedExtensions, config.ExcludedDirectories);
        }

        /// <summary>Sends every given change and the optional updater as one publication, mode
        /// "publish" or "dry-run" (the server checks all and stores nothing). Returns the
        /// server's summary.</summary>
        internal string Publish(IEnumerable<Change> changes, Policy policy, string executable, Action<string> log, CancellationToken token, string mode)
        {
            if (mode != "publish" && mode != "dry-run") throw new ArgumentException(Locale.T("Неизвестный режим публикации: ") + mode);
            List<Change> list = changes.ToList();
            string invalid = InvalidClientFiles(list);
            if (invalid.Length > 0) throw new InvalidDataException(Locale.T("Некорректные файлы клиента: ") + invalid);
            if (policy != null)
            {
                Func<string, bool> skips = policy.Skips();
                string refused = string.Join(", ", list.Where(c => !c.Delete && skips(c.Path)).Select(c => c.Path));
                if (refused.Length > 0) throw new InvalidDataException(Locale.T("Список исключений не даёт публиковать: ") + refused);
            }
            // One id groups the publication's files and its backup on the server.
            string publication = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string query = "?publication=" + publication + "&mode=" + mode;
            for (int i = 0; i < list.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                Change change = list[i];
                string reply;
                if (change.Delete) reply = Send(HttpMethod.Delete, "files/" + Escape(change.Path) + query, null, token);
                else
                    // The server checks the body against the hash of the comparison, so a file
                    // edited since then is refused.
                    using (FileStream stream = File.OpenRead(change.Full))
                        reply = Send(HttpMethod.Put, "files/" + Escape(change.Path) + query + "&sha256=" + (change.Hash ?? HashUtil.ComputeSha256(change.Full)), new StreamContent(stream), token);
                if (log != null) log((i + 1) + " / " + list.Count + ": " + reply.Trim());
            }
            if (executable != null)
                using (FileStream stream = File.OpenRead(executable))
                {
                    string reply = Send(HttpMethod.Put, "updater/" + Uri.EscapeDataString(Path.GetFileName(executable)) + query + "&sha256=" + HashUtil.ComputeSha256(executable), new StreamContent(stream), token);
                    if (log != null) log(reply.Trim());
                }
            return Send(HttpMethod.Post, "publications/" + publication + "?mode=" + mode, null, token).Trim();
        }

        internal Task<PublishResult> Publish(List<Change> changes, IProgress<string> progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                Publish(changes, CurrentPolicy(), null, text => Report(progress, text), token, "publish");
                return new PublishResult { Published = changes.Count(c => !c.Delete), Deleted = changes.Count(c => c.Delete) };
            }, token);
        }

        /// <summary>Adds removals of server files the exclusion lists keep out of the build (logs,
        /// screenshots published earlier): players' updaters never touch them, and the server's
        /// backup keeps them.</summary>
        internal Task<List<Change>> IncludeExtraServerFilesAsync(List<Change> selected, CancellationToken token, IProgress<string> progress)
        {
            return Task.Run(() =>
            {
                Report(progress, Locale.T("Читаем опубликованную версию…"));
                Func<string, bool> excluded = CurrentPolicy().Skips(false);
                HashSet<string> chosen = new HashSet<string>(selected.Select(c => c.Path), StringComparer.OrdinalIgnoreCase);
                List<Change> result = new List<Change>(selected);
                foreach (var pair in Published(token))
                    if (!chosen.Contains(pair.Key) && excluded(pair.Key))
                        result.Add(new Change { Path = pair.Key, Hash = Text(pair.Value, "sha256"), Status = Statuses.Delete, Selected = true });
                if (result.Count > selected.Count)
                    Report(progress, Locale.T("Лишних файлов на сервере (по списку исключений): ") + (result.Count - selected.Count));
                return result;
            }, token);
        }

        /// <summary>Publishes the updater executable and checks that the server now serves it.</summary>
        internal Task<UpdaterOutcome> PublishLauncherSelfUpdateAsync(string executable, CancellationToken token, IProgress<string> progress)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(executable)) throw new FileNotFoundException(Locale.T("Файл апдейтера не найден: ") + executable, executable);
                Report(progress, Locale.T("Публикуем апдейтер..."));
                string reply = Publish(new List<Change>(), null, executable, text => Report(progress, text), token, "publish");
                // The status lists the updater the server serves; only a matching hash there means
                // players get this one.
                string status = Command("status", token);
                bool visible = status.IndexOf(HashUtil.ComputeSha256(executable), StringComparison.OrdinalIgnoreCase) >= 0;
                string mirror = status.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("mirror error:", StringComparison.OrdinalIgnoreCase));
                return new UpdaterOutcome
                {
                    // The publication summary names the updater only when the server stored it.
                    TagSaved = reply.IndexOf("updater", StringComparison.OrdinalIgnoreCase) >= 0,
                    Visibility = visible ? PublishVisibility.Visible : PublishVisibility.NotVisible,
                    MirrorError = mirror,
                    Message = (visible ? Locale.T("Апдейтер опубликован. ") : Locale.T("Апдейтер отправлен, но сервер его не раздаёт. ")) + reply
                        + (mirror == null ? "" : " " + mirror)
                };
            }, token);
        }
    }
}
