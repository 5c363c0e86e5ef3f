using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalroNo
{
    /// <summary>
    /// The manifest published with a client release. Schema 2 points chunks at ZIP entries (with an
    /// optional ZipIndex of entry locations), schema 3 at raw byte ranges of .bin bundles.
    /// </summary>
    internal sealed class UpdateManifest
    {
        public int SchemaVersion { get; set; } = 3;
        public string Version { get; set; }
        /// <summary>Repository and tag the manifest was published from ("owner/repo/tag").</summary>
        public string Source { get; set; }
        public List<UpdateFileRecord> Files { get; set; } = new List<UpdateFileRecord>();
        /// <summary>Paths the publisher removed on purpose; only these are ever deleted.</summary>
        public List<string> DeletedFiles { get; set; } = new List<string>();
        public List<string> ExcludedExtensions { get; set; } = new List<string>();
        public List<string> IgnoredDirectories { get; set; } = new List<string>();
        public bool PreserveIni { get; set; } = true;
        /// <summary>Bundle name, then entry name, to its location inside the bundle (schema 2).</summary>
        public Dictionary<string, Dictionary<string, ZipLocation>> ZipIndex { get; set; }
    }

    internal sealed class UpdateFileRecord
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        /// <summary>Empty for zero-byte files.</summary>
        public List<UpdateChunkRecord> Chunks { get; set; } = new List<UpdateChunkRecord>();
    }

    internal sealed class UpdateChunkRecord
    {
        /// <summary>Release asset name that holds the chunk.</summary>
        public string Bundle { get; set; }
        /// <summary>ZIP entry name (schema 2); null for raw ranges (schema 3).</summary>
        public string Entry { get; set; }
        /// <summary>Byte offset inside a raw bundle (schema 3); 0 for ZIP entries.</summary>
        public long Offset { get; set; }
        /// <summary>Uncompressed bytes this chunk adds to the file.</summary>
        public long Size { get; set; }
    }

    /// <summary>
    /// Publication and update policy kept in TalroNo.json. The source is always the embedded one.
    /// </summary>
    internal sealed class UpdaterConfig
    {
        public string Repository { get; set; } = EmbeddedUpdateSource.Repository;
        public string ReleaseTag { get; set; } = "client-latest";
        public string ExcludedExtensions { get; set; } = "";
        public string ExcludedDirectories { get; set; } = "Screenshots";
        public bool PreserveIni { get; set; } = true;
        /// <summary>Publication deletes files missing locally only when the admin opts in.</summary>
        public bool DeleteMissingFiles { get; set; }
    }

    internal static class ManifestValidator
    {
        /// <summary>
        /// Rejects the whole manifest (InvalidDataException) before any file is touched: unsafe or
        /// duplicate paths, the updater's own files, bad hashes and chunks that do not add up.
        /// </summary>
        public static void Validate(UpdateManifest manifest)
        {
            if (manifest == null) throw new InvalidDataException(Brinevan.Locale.T("Пустой манифест."));
            if (manifest.SchemaVersion != 2 && manifest.SchemaVersion != 3)
                throw new InvalidDataException(Brinevan.Locale.T("Неподдерживаемая версия манифеста: ") + manifest.SchemaVersion);
            if (manifest.Files == null) throw new InvalidDataException(Brinevan.Locale.T("В манифесте нет списка файлов."));
            // Folder rules are parsed here so a malformed rule fails the check, not the install.
            new DirectoryFilter(string.Join(",", (manifest.IgnoredDirectories ?? new List<string>()).ToArray()));
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                if (file == null) throw new InvalidDataException(Brinevan.Locale.T("Пустая запись в манифесте."));
                string path = CheckPath(file.Path);
                if (!paths.Add(path)) throw new InvalidDataException(Brinevan.Locale.T("Повтор пути в манифесте: ") + file.Path);
                if (file.Size < 0 || !HashUtil.IsSha256(file.Sha256))
                    throw new InvalidDataException(Brinevan.Locale.T("Некорректный размер или SHA-256: ") + file.Path);
                long total = 0;
                foreach (var chunk in file.Chunks ?? new List<UpdateChunkRecord>())
                {
                    // Bundles are file names in the download folder, so they carry no folders.
                    if (chunk == null || string.IsNullOrEmpty(chunk.Bundle) || chunk.Bundle.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
                        chunk.Bundle == "." || chunk.Bundle == ".." || chunk.Size <= 0 || chunk.Offset < 0 ||
                        (manifest.SchemaVersion == 2 && string.IsNullOrEmpty(chunk.Entry)) ||
                        (manifest.SchemaVersion == 3 && !string.IsNullOrEmpty(chunk.Entry)))
                        throw new InvalidDataException(Brinevan.Locale.T("Некорректный фрагмент: ") + file.Path);
                    total += chunk.Size;
                }
                if (total != file.Size)
                    throw new InvalidDataException(Brinevan.Locale.T("Размер фрагментов не совпадает с файлом: ") + file.Path);
            }
            foreach (var deleted in manifest.DeletedFiles ?? new List<string>())
            {
                string path = CheckPath(deleted);
                if (paths.Contains(path))
                    throw new InvalidDataException(Brinevan.Locale.T("Файл одновременно опубликован и удалён: ") + deleted);
            }
            if (manifest.ZipIndex != null)
            {
                foreach (var bundle in manifest.ZipIndex)
                    foreach (var entry in bundle.Value ?? new Dictionary<string, ZipLocation>())
                        if (entry.Value.Offset < 0 || entry.Value.Length < 0 || entry.Value.Size < 0)
                            throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + bundle.Key + "/" + entry.Key);
            }
        }

        static string CheckPath(string value)
        {
            string path = PathSafety.NormalizeRelative(value);
            // A manifest may neither replace nor delete the updater itself or its state.
            if (PathSafety.IsProtectedUpdaterPath(path))
                throw new InvalidDataException(Brinevan.Locale.T("Манифест не может изменять файлы апдейтера: ") + value);
            return path;
        }
    }
}
