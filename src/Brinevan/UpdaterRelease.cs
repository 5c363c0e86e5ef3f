/*
 * Describes one published updater build and checks an updater EXE against it. Validate checks the
 * record on its own: schema 1, a canonical four-part version, an asset name derived from that
 * version, a size up to 64 MiB and a SHA-256 string. Verify runs Validate and then checks a file's
 * length, hash, assembly name and version. FromFile builds a record from a local EXE and verifies
 * that file against it before returning.
 */
using System;
using System.IO;
using System.Reflection;
using TalroNo;

namespace Brinevan
{
    // Published description of an updater build: versioned asset name, size
    // and SHA-256, verified against the downloaded EXE.
    sealed class UpdaterRelease
    {
        public int Schema {get;set;}
        public string Version {get;set;}
        public string Asset {get;set;}
        public long Size {get;set;}
        public string Sha256 {get;set;}
        internal string ManifestName { get { return "updater-" + Version + ".json"; } }
        internal static Version ParseVersion(string value)
        {
            Version v;
            return System.Version.TryParse(value, out v) && v.Build >= 0 && v.Revision >= 0 &&
                v.ToString() == value ? v : null;
        }
        internal void Validate()
        {
            if (Schema != 1 || ParseVersion(Version) == null ||
                Asset != "TalroNo-" + Version + ".exe" ||
                Size <= 0 || Size > 64L << 20 || !HashUtil.IsSha256(Sha256))
                throw new InvalidDataException(Locale.T(
                    "Некорректное описание версии апдейтера."));
        }
        internal void Verify(string file)
        {
            Validate();
            if (new FileInfo(file).Length != Size ||
                !string.Equals(HashUtil.ComputeSha256(file), Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Locale.T(
                    "Проверка файла апдейтера не пройдена."));
            // The file must also be a managed assembly with this program's assembly name and
            // exactly the published version; GetAssemblyName throws for a file that is not an
            // assembly.
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            if (name.Name != typeof(Program).Assembly.GetName().Name ||
                name.Version.ToString() != Version)
                throw new InvalidDataException(Locale.T(
                    "Версия EXE не совпадает с опубликованной."));
        }
        internal static UpdaterRelease FromFile(string file)
        {
            string version = AssemblyName.GetAssemblyName(file).Version.ToString();
            UpdaterRelease release = new UpdaterRelease {
                Schema = 1, Version = version, Asset = "TalroNo-" +
                version + ".exe", Size = new FileInfo(file).Length,
                Sha256 = HashUtil.ComputeSha256(file)
            };
            // Verifying against itself rejects an EXE whose derived record breaks the rules, such
            // as one larger than 64 MiB or with a non-canonical version.
            release.Verify(file);
            return release;
        }
    }
}
