using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace TalroNo
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        /// <summary>
        /// Restores the release's file index after an interrupted replacement. The release is
        /// fetched again, and the call throws if it is gone or has a different id. The rename runs
        /// only when no asset has the current index name and the asset with previousId still has
        /// the previous-index name. Both fetch and rename share one 30-second timeout.
        /// </summary>
        async Task RestoreReleaseIndexAsync(RepositoryRef repository, GitHubRelease release,
            long previousId, string token)
        {
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var latest = await GetReleaseApiAsync(repository, release.tag_name, token,
                    cancel.Token, false).ConfigureAwait(false);
                if (latest == null || latest.id != release.id)
                    throw InvalidIndex();

                if (latest.assets.Any(asset => asset.name == ReleaseIndexName))
                    return;

                if (latest.assets.Any(asset => asset.id == previousId && asset.name == ReleaseIndexPreviousName))
                {
                    await RenameAssetAsync(repository, previousId, ReleaseIndexName, token,
                        cancel.Token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Removes an uploaded asset that never became the index. It does nothing if the release is
        /// missing or replaced, or if the asset's id and name no longer both match; when the upload
        /// failed and no asset came back, the unique pending name alone identifies it. More than one
        /// match throws.
        /// </summary>
        async Task CleanupPendingReleaseIndexAsync(RepositoryRef repository, GitHubRelease release,
            string name, GitHubAsset pending, string token)
        {
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var latest = await GetReleaseApiAsync(repository, release.tag_name, token,
                    cancel.Token, false).ConfigureAwait(false);
                if (latest == null || latest.id != release.id)
                    return;

                var asset = latest.assets.SingleOrDefault(candidate => (pending == null || candidate.id == pending.id) &&
                    candidate.name == name);
                if (asset != null)
                {
                    await DeleteAssetAsync(repository, asset.id, token, cancel.Token)
                        .ConfigureAwait(false);
                }
            }
        }
    }

    internal static class AppPaths
    {
        /// <summary>В ue5-сборке верхнеуровневые папки маркируются к абсолютному клиентскому корню.</summary>
        internal static string GameDirectory = "system";

        /// <summary>Путь для копирования/синхронизации (назначение; fs:-путь).</summary>
        internal static string LocalGamePath(string relative)
        {
            // UE5 profiles use published paths as they are, with separators changed to forward
            // slashes.
            if (Brinevan.ClientProfiles.Active.IsUe5)
                return relative.Replace('\\', '/');
            var rel = relative.Replace('\\', '/');
            var dir = GameDirectory.TrimEnd('/', '\\');
            // Only paths under "system/" are remapped. For example, with GameDirectory "Game",
            // "system/a.dat" becomes "Game/a.dat"; with an empty GameDirectory it becomes "a.dat".
            if (!rel.StartsWith("system/", StringComparison.OrdinalIgnoreCase)) return rel;
            return (dir.Length == 0 ? "" : dir + "/") + rel.Substring("system/".Length);
        }

        /// <summary>Корень опубликованного manifest index: папка игры помечена как system/…</summary>
        internal static string PublishedGamePath(string relative)
        {
            if (Brinevan.ClientProfiles.Active.IsUe5)
                return relative.Replace('\\', '/');
            if (GameDirectory.Length == 0)
            {
                // With an empty GameDirectory, only top-level names get the "system/" prefix;
                // nested paths are returned unchanged.
                if (relative.IndexOf('/') >= 0) return relative;
                return "system/" + relative;
            }
            var prefix = GameDirectory.Replace('\\', '/').TrimEnd('/') + "/";
            if (!relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return relative;
            return "system/" + relative.Substring(prefix.Length);
        }

        /// <summary>Каталог клиента (курируется лаунчером SelneNor.exe); по умолчанию — каталог апдейтера.</summary>
        internal static string ClientRoot;

        /// <summary>Папка управляемой установки (TalroNo.json лежит в ней).</summary>
        public static string RootDirectory
        {
            // Falls back to the updater's own folder when ClientRoot is null.
            get { return Path.GetFullPath(ClientRoot ?? AppDomain.CurrentDomain.BaseDirectory); }
        }

        public const string ConfigFileName = "TalroNo.json";
        public const string WorkDirectoryName = ".dramevex-updater";
        public const string InstalledManifestFileName = "installed-manifest.json";
        public const string LegacyManifestAssetName = "manifest.json";
        public const string ManifestAssetPrefix = "manifest-";

        /// <summary>Файл настроек лежит в корне установки.</summary>
        public static string ConfigPath
        {
            get { return Brinevan.Updater.FileSystemPath(Path.Combine(RootDirectory, ConfigFileName)); }
        }

        /// <summary>Scratch-файлы обновления; product files лежат в корне.</summary>
        public static string WorkDirectory
        {
            get { return Brinevan.Updater.FileSystemPath(Path.Combine(RootDirectory, WorkDirectoryName)); }
        }

        /// <summary>Состояние в «спрятанном» каталоге, чтобы не путать с файлами игры.</summary>
        public static string InstalledManifestPath
        {
            get { return Brinevan.Updater.FileSystemPath(Path.Combine(WorkDirectory, InstalledManifestFileName)); }
        }

        /// <summary>Используется только для защиты от самокопирования и от удаления во время обновления.</summary>
        public static string ExecutableRelativePath
        {
            get
            {
                return Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
        }

        public static void EnsureWorkDirectory()
        {
            Directory.CreateDirectory(WorkDirectory);
            try
            {
                // Failing to hide the folder is ignored, because the folder still works as scratch
                // space.
                File.SetAttributes(WorkDirectory,
                    File.GetAttributes(WorkDirectory) | FileAttributes.Hidden);
            }
            catch
            {
            }
        }

        public static string GetManifestAssetName(string version)
        {
            // For example, version "1.2" gives "manifest-1.2.json".
            return ManifestAssetPrefix + version + ".json";
        }

        public static bool IsManifestAssetName(string name)
        {
            // The legacy name and manifest-*.json are both accepted, compared case-sensitively.
            if (string.Equals(name, LegacyManifestAssetName, StringComparison.Ordinal)) return true;
            return !string.IsNullOrEmpty(name) &&
                name.StartsWith(ManifestAssetPrefix, StringComparison.Ordinal) &&
                name.EndsWith(".json", StringComparison.Ordinal);
        }
    }

    internal static class JsonStore
    {
        static JavaScriptSerializer CreateSerializer()
        {
            // A new serializer is made per call. MaxJsonLength is raised so large manifests are
            // not rejected by the default length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        }

        public static string Serialize<T>(T value)
        {
            return CreateSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return CreateSerializer().Deserialize<T>(json);
        }

        public static void SaveAtomic<T>(string path, T value)
        {
            // UTF-8 without a byte-order mark.
            Brinevan.Storage.WriteAtomic(path, new UTF8Encoding(false).GetBytes(Serialize(value)));
        }
    }

    internal static class ConfigStore
    {
        public static UpdaterConfig Load()
        {
            // A missing file gives default settings; a file that is present but unreadable throws.
            if (!File.Exists(AppPaths.ConfigPath))
                return new UpdaterConfig();

            try
            {
                var loaded = JsonStore.Deserialize<UpdaterConfig>(
                    File.ReadAllText(AppPaths.ConfigPath, Encoding.UTF8));
                // A JSON "null" document deserializes to null and is reported like any other read
                // failure.
                if (loaded == null) throw new InvalidDataException(Brinevan.Locale.T("Пустой конфиг апдейтера."));
                // The source is always taken from the build, so the file cannot redirect updates.
                loaded.Repository = EmbeddedUpdateSource.Repository;
                loaded.ReleaseTag = "client-latest";
                // Null extensions exclude nothing, while null directories default to
                // "Screenshots".
                if (loaded.ExcludedExtensions == null) loaded.ExcludedExtensions = "";
                if (loaded.ExcludedDirectories == null)
                    loaded.ExcludedDirectories = "Screenshots";
                return loaded;
            }
            catch (Exception ex)
            {
                // Every failure, including the empty-config case, is wrapped with the file name
                // and keeps the inner exception.
                throw new InvalidDataException(Brinevan.Locale.T("Не удалось прочитать ") + "TalroNo.json: " + ex.Message, ex);
            }
        }

        public static void Save(UpdaterConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            // Refuses a config whose source differs from the embedded one, so a changed source is
            // never silently dropped.
            if (config.Repository != EmbeddedUpdateSource.Repository ||
                config.ReleaseTag != "client-latest")
            {
                throw new InvalidDataException(
                    Brinevan.Locale.T("Источник GitHub встроен в апдейтер. Для его изменения нужна новая сборка."));
            }
            // Only these three fields are written; Repository and ReleaseTag never reach the file.
            JsonStore.SaveAtomic(AppPaths.ConfigPath, new {
                config.ExcludedExtensions,
                config.ExcludedDirectories,
                config.PreserveIni
            });
        }
    }

    internal static class HashUtil
    {
        public static string ComputeSha256(string path)
        {
            // Uses a 1 MiB buffer with sequential reads. Other readers are allowed, but not
            // writers, while hashing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1024 * 1024, FileOptions.SequentialScan))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string ComputeSha256(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return ToHex(sha.ComputeHash(bytes));
        }

        internal static string ToHex(byte[] bytes)
        {
            // Lowercase hex, two characters per byte: a 32-byte digest gives 64 characters.
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static bool IsSha256(string value)
        {
            // Accepts upper-case digits too, although ToHex only emits lowercase.
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    return false;
            }
            return true;
        }
    }

    internal static class PathSafety
    {
        public static string NormalizeRelative(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidDataException(Brinevan.Locale.T("Пустой путь в манифесте."));

            // Separators are unified before trimming. For example, " a\\.\\b//c " becomes "a/b/c".
            string normalized = value.Replace('\\', '/').Trim();
            // Any colon is rejected, which covers drive letters and "name:stream" forms.
            if (normalized.StartsWith("/", StringComparison.Ordinal) ||
                normalized.IndexOf(':') >= 0 ||
                Path.IsPathRooted(normalized))
            {
                throw new InvalidDataException(Brinevan.Locale.T("Абсолютный путь запрещён: ") + value);
            }

            var safeParts = new List<string>();
            foreach (var part in normalized.Split('/'))
            {
                if (part.Length == 0 || part == ".") continue;
                // ".." is rejected rather than resolved, so a manifest path can never climb out of
                // the root.
                if (part == "..")
                    throw new InvalidDataException(Brinevan.Locale.T("Выход из папки игры запрещён: ") + value);
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException(Brinevan.Locale.T("Недопустимое имя в пути: ") + value);
                safeParts.Add(part);
            }

            // The result is never empty; paths made only of "/" or "." throw.
            if (safeParts.Count == 0)
                throw new InvalidDataException(Brinevan.Locale.T("Путь указывает на корень игры."));
            return string.Join("/", safeParts.ToArray());
        }

        public static string ResolveUnderRoot(string root, string relative)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd('\\');
            // Only the install root gets the published-to-local mapping; any other root uses the
            // path as given.
            if (string.Equals(fullRoot, AppPaths.RootDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                relative = AppPaths.LocalGamePath(relative);
            return Brinevan.Updater.SafePath(root, relative);
        }

        public static string MakeRelative(string root, string fullPath)
        {
            // The trailing separator keeps "C:\Game2\x" from passing as inside "C:\Game".
            string normalizedRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
            string normalizedFile = Path.GetFullPath(fullPath);
            if (!normalizedFile.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Brinevan.Locale.T("Файл расположен вне корня: ") + fullPath);
            // The result is normalized again so it follows the same rules as manifest paths.
            return NormalizeRelative(normalizedFile.Substring(normalizedRoot.Length));
        }

        /// <summary>
        /// True for the updater's own files, which must never be overwritten or deleted. It throws
        /// on paths NormalizeRelative rejects.
        /// </summary>
        public static bool IsProtectedUpdaterPath(string relative)
        {
            string normalized = NormalizeRelative(relative);

            if (normalized.Equals(AppPaths.ExecutableRelativePath, StringComparison.OrdinalIgnoreCase))
                return true;

            string fileName = Path.GetFileName(normalized);
            // The executables match only at the top level, except TalroNo-*.exe, which matches by
            // file name at any depth.
            if (normalized.Equals("TalroNo.exe", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("SelneNor.exe", StringComparison.OrdinalIgnoreCase) ||
                (fileName.StartsWith("TalroNo-", StringComparison.OrdinalIgnoreCase) &&
                    fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                return true;
            if (normalized.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith(".git/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (normalized.Equals("TalroNo.json", StringComparison.OrdinalIgnoreCase))
                return true;
            if (normalized.Equals(".dramevex-updater", StringComparison.OrdinalIgnoreCase))
                return true;
            if (normalized.StartsWith(".dramevex-updater/", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        static string EnsureTrailingSeparator(string path)
        {
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                return path + Path.DirectorySeparatorChar;
            return path;
        }
    }

    internal sealed class ExtensionFilter
    {
        readonly HashSet<string> _extensions;

        public ExtensionFilter(string commaSeparated)
        {
            _extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For example, "*.log; tmp ,.bak" gives ".log", ".tmp" and ".bak", compared
            // case-insensitively. A bare "*" is dropped.
            var parts = (commaSeparated ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith("*", StringComparison.Ordinal))
                    trimmed = trimmed.Substring(1);
                if (trimmed.Length == 0) continue;
                if (!trimmed.StartsWith(".", StringComparison.Ordinal))
                    trimmed = "." + trimmed;
                _extensions.Add(trimmed);
            }
        }

        public bool IsExcluded(string path)
        {
            // Only the last extension counts ("a.tar.gz" gives ".gz"). Files without an extension
            // give "", which is never in the set.
            string ext = Path.GetExtension(path) ?? "";
            return _extensions.Contains(ext);
        }

        public List<string> Rules
        {
            get { return _extensions.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList(); }
        }
    }

    internal sealed class DirectoryFilter
    {
        readonly List<string> _rules;

        public DirectoryFilter(string commaSeparated)
        {
            _rules = new List<string>();
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = (commaSeparated ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Each rule goes through NormalizeRelative, so a rule with ".." or a colon throws
                // here. Duplicates that differ only in case are kept once.
                string trimmed = part.Trim().Replace('\\', '/').Trim('/');
                if (trimmed.Length == 0) continue;
                trimmed = PathSafety.NormalizeRelative(trimmed);
                if (unique.Add(trimmed)) _rules.Add(trimmed);
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the rules.
        /// </summary>
        public List<string> Rules { get { return new List<string>(_rules); } }

        public bool IsDirectoryExcluded(string relativeDirectory)
        {
            string normalized = PathSafety.NormalizeRelative(relativeDirectory);
            // Another client's folder counts as excluded whatever the rules say.
            if (ClientFilePolicy.IsOtherClientPath(normalized)) return true;
            var segments = normalized.Split('/');
            for (int i = 0; i < _rules.Count; i++)
            {
                string rule = _rules[i];
                // A rule with a slash matches as a prefix from the root. A single-name rule
                // matches a segment at any depth, so "Screenshots" excludes
                // "system/Screenshots/a".
                if (rule.IndexOf('/') >= 0)
                {
                    if (normalized.Equals(rule, StringComparison.OrdinalIgnoreCase) ||
                        normalized.StartsWith(rule + "/", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                else
                {
                    for (int si = 0; si < segments.Length; si++)
                    {
                        if (segments[si].Equals(rule, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        public bool IsFilePathExcluded(string relativeFile)
        {
            string normalized = PathSafety.NormalizeRelative(relativeFile);
            int slash = normalized.LastIndexOf('/');
            // Files at the root have no folder, so folder rules never exclude them.
            if (slash <= 0) return false;
            return IsDirectoryExcluded(normalized.Substring(0, slash));
        }
    }

    internal static class ClientFilePolicy
    {
        internal static bool IsOtherClientPath(string path)
        {
            string normalized = path.Replace('\\', '/');
            // Only non-UE5 profiles treat the top-level UE5 folder as another client's. For a UE5
            // profile this is always false.
            return !Brinevan.ClientProfiles.Active.IsUe5 && (normalized.Equals("UE5", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("UE5/", StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsPersonalVoiceFile(string path)
        {
            string name = Path.GetFileName(path.Replace('\\', '/'));
            if (name.Equals("l2voice_user.ini", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("l2voice_ui.ini", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!name.StartsWith("l2voice_ui_", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) return false;
            // Index where ".ini" starts. For "l2voice_ui_12.ini" (length 17) it is 13, so
            // characters 11 to 12 must be digits. At least one digit is required.
            int iniStart = name.Length - 4;
            if (iniStart == "l2voice_ui_".Length) return false;
            for (int i = "l2voice_ui_".Length; i < iniStart; i++)
                if (name[i] < '0' || name[i] > '9') return false;
            return true;
        }

        internal static bool IsExcluded(string path, bool preserveIni, ExtensionFilter extensions, DirectoryFilter directories)
        {
            return IsOtherClientPath(path) || IsPersonalVoiceFile(path) || extensions.IsExcluded(path) ||
                directories.IsFilePathExcluded(path);
        }

        internal static bool IsExcluded(UpdateManifest manifest, string path)
        {
            if (IsOtherClientPath(path)) return true;
            // Without a manifest, only the other-client and personal-voice rules apply.
            if (manifest == null) return IsPersonalVoiceFile(path);
            // Filters are rebuilt from the manifest on each call. A malformed ignored directory
            // throws here.
            ExtensionFilter extensions = new ExtensionFilter(string.Join(",", (manifest.ExcludedExtensions ?? new List<string>()).ToArray()));
            DirectoryFilter directories = new DirectoryFilter(string.Join(",",
                (manifest.IgnoredDirectories ?? new List<string>()).ToArray()));
            // Both the published form and its local mapping are checked, so a rule written against
            // either form applies.
            return IsExcluded(path, manifest.PreserveIni, extensions, directories) ||
                IsExcluded(AppPaths.LocalGamePath(path), manifest.PreserveIni, extensions, directories);
        }
    }
}
