using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroNo;

namespace Brinevan
{
    /// <summary>
    /// Plans an update from a plain manifest source (a manifest address or file) for the window's
    /// older update path; the plan is applied later by Updater.Apply.
    /// </summary>
    internal sealed class ManifestClient
    {
        readonly System.Net.Http.HttpClient http;

        public ManifestClient(System.Net.Http.HttpClient http)
        {
            this.http = http;
        }

        /// <summary>
        /// A manifest revision already checked in full is planned by sizes only; a new revision or
        /// a full check hashes every file. A relative file source is read from the profile folder.
        /// </summary>
        public async Task<UpdatePlan> LoadAndPlan(string source, string token, string storageFolder, ManifestCache cache, bool fullCheck,
            CancellationToken cancel, Action<string, string, double, string> status)
        {
            if (string.IsNullOrWhiteSpace(source))
                throw new InvalidDataException(Locale.T("Источник обновлений пока не подключён"));
            Uri address;
            if (!Uri.TryCreate(source, UriKind.Absolute, out address) && !Path.IsPathRooted(source))
                source = Path.Combine(storageFolder, source);
            // Progress made here posts back to the window's thread.
            IProgress<UpdateProgress> shown = new Progress<UpdateProgress>(p => status(p.Title, p.Detail, p.Percent, p.Remaining));
            using (var updater = new Updater(AppPaths.RootDirectory, source, p => shown.Report(p), http, token))
            {
                return await Task.Run(() => updater.Check(cancel, manifest => fullCheck || manifest.Revision != cache.Revision), cancel).ConfigureAwait(true);
            }
        }
    }

    /// <summary>The last manifest revision the profile planned in full (manifest-cache.json).</summary>
    internal sealed class ManifestCache
    {
        internal const string FileName = "manifest-cache.json";
        readonly Storage storage;

        public ManifestCache()
        {
        }

        public ManifestCache(Storage storage)
        {
            this.storage = storage;
        }

        public string Revision { get; set; }

        /// <summary>A missing or damaged cache only means the next plan hashes every file.</summary>
        public ManifestCache Load()
        {
            string path = Path.Combine(storage.Folder, FileName);
            if (!File.Exists(path)) return this;
            try
            {
                ManifestCache saved = Storage.Json().Deserialize<ManifestCache>(File.ReadAllText(path, Encoding.UTF8));
                Revision = saved == null ? null : saved.Revision;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                Revision = null;
            }
            return this;
        }
    }

    /// <summary>What the window's older update path asks of UpdateService.RunAsync.</summary>
    internal sealed class L2ChillUpdateOptions
    {
        public string UpdateUrl;
        public string UpdateToken;
        public ClientProfile ClientProfile;
        /// <summary>The profile folder; failure logs fall back to it when the client folder is not writable.</summary>
        public string InstallRoot;
        public bool CheckOnly;
        /// <summary>Kept for the worker mode; the in-process update caches parts in the client's work folder.</summary>
        public string CacheRoot;
        public bool WorkerMode;
        public UpdatePlanSigner Integrity;
        public string ExpectedPublicKey;
    }

    /// <summary>
    /// Checks signed update plans: a manifest published with a detached "&lt;manifest&gt;.sig"
    /// asset (base64 RSA PKCS#1 SHA-256) must verify against the expected public key, or the
    /// update stops. Unsigned manifests are checked by their file hashes only.
    /// </summary>
    internal sealed class UpdatePlanSigner
    {
        /// <summary>
        /// The product's release key (RSA public key XML) belongs to its official build and is not
        /// part of this source, so here no signed plan verifies against it.
        /// </summary>
        internal static readonly string ProductionPublicKey = null;
        internal const string SignatureSuffix = ".sig";

        internal bool Verify(byte[] plan, string signature, string expectedPublicKey)
        {
            if (plan == null || string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(expectedPublicKey)) return false;
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(expectedPublicKey);
                    return rsa.VerifyData(plan, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is System.Xml.XmlException)
            {
                return false;
            }
        }

        internal async Task VerifyReleaseAsync(GitHubReleaseClient client, ReleaseSnapshot snapshot, string expectedPublicKey, CancellationToken token)
        {
            GitHubAsset signature = snapshot.Release.assets.FirstOrDefault(a => a.name == snapshot.ManifestAsset.name + SignatureSuffix);
            if (signature == null) return;
            byte[] bytes = await client.DownloadAssetBytesAsync(signature, null, token).ConfigureAwait(false);
            if (!Verify(snapshot.ManifestBytes, Encoding.ASCII.GetString(bytes), expectedPublicKey))
                throw new InvalidDataException(Locale.T("Подпись обновления не прошла проверку."));
        }
    }

    /// <summary>The updater's lines in the shared diagnostic log.</summary>
    internal sealed class UpdaterLog
    {
        internal void Write(string line)
        {
            FileLog.Write("updater", line);
        }
    }
}

namespace TalroNo
{
    internal static class ProductManifestPolicy
    {
        /// <summary>The game's own launcher at the top of a UE5 client.</summary>
        internal const string L2LauncherName = "LegacyLauncher.exe";
    }

    internal static class UpdaterIdentity
    {
        internal const string ExecutableName = "TalroNo.exe";
    }
}
