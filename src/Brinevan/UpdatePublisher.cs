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
    internal sealed class PublicationResult
    {
        /// <summary>Files and updater builds sent to the release.</summary>
        public int Count { get; set; }
    }

    internal sealed class ReleaseProgressInfo
    {
        public long Done { get; set; }
        public long Total { get; set; }
        public string File { get; set; }
        public double Rate { get; set; }
        public TimeSpan Eta { get; set; }
    }

    /// <summary>
    /// The admin panel's GitHub publication (ShowGitHubAdminLegacy): a folder, all or changed or
    /// selected files, published through SyncService. The running updater among selected files
    /// goes out as an updater release, because a client manifest may never carry it.
    /// </summary>
    internal sealed class UpdatePublisher
    {
        readonly UpdaterConfig config;
        readonly Action<long, long, string> progress;
        readonly Action<string, string> log;
        readonly string token;
        /// <summary>Checks reach the release through their own handler.</summary>
        internal HttpMessageHandler Handler;

        internal UpdatePublisher(string repository, string tag, string excludedExtensions, string excludedDirectories,
            Action<long, long, string> progress, Action<string, string> log, string token)
        {
            config = new UpdaterConfig { Repository = repository, ReleaseTag = tag, ExcludedExtensions = excludedExtensions, ExcludedDirectories = excludedDirectories };
            this.progress = progress;
            this.log = log;
            this.token = token;
        }

        SyncService Sync(string folder)
        {
            return new SyncService(text => log(text, "info"), folder) { Progress = progress, Handler = Handler };
        }

        /// <summary>
        /// The published files a publication with deletion would remove for players. Only the
        /// release is read on a worker; the callbacks run on the caller's thread, which waits here.
        /// </summary>
        internal List<string> PreviewDeleted(string folder)
        {
            SyncService sync = Sync(folder);
            UpdateManifest remote = Task.Run(async () =>
            {
                using (GitHubReleaseClient client = sync.CreateClient())
                {
                    GitHubRelease release = await client.GetReleaseApiAsync(RepositoryRef.Parse(config.Repository), config.ReleaseTag, token, CancellationToken.None).ConfigureAwait(false);
                    return release == null ? null : await sync.ReadPublishedAsync(client, release, token, CancellationToken.None).ConfigureAwait(false);
                }
            }).GetAwaiter().GetResult();
            if (remote == null) return new List<string>();
            HashSet<string> local = new HashSet<string>(SyncService.FindFiles(folder, new ExtensionFilter(config.ExcludedExtensions),
                new DirectoryFilter(config.ExcludedDirectories), CancellationToken.None, config.PreserveIni, new ClientScanResult()).Select(f => f.Key), StringComparer.OrdinalIgnoreCase);
            // The caller's thread waits in here, so a report per file would only ever show the last one.
            if (remote.Files.Count > 0) progress(remote.Files.Count, remote.Files.Count, remote.Files[remote.Files.Count - 1].Path);
            UpdaterConfig deleting = new UpdaterConfig { ExcludedDirectories = config.ExcludedDirectories, DeleteMissingFiles = true };
            return SyncService.RetainOrDeleteMissing(deleting, remote, local, new List<UpdateFileRecord>());
        }

        /// <summary>skipIntegrity trusts size and date from the last publication instead of hashing every file.</summary>
        internal async Task<PublicationResult> PublishAsync(string folder, bool delete, string[] specificFiles, bool skipIntegrity, CancellationToken cancellation)
        {
            UpdaterConfig publish = new UpdaterConfig { Repository = config.Repository, ReleaseTag = config.ReleaseTag, ExcludedExtensions = config.ExcludedExtensions,
                ExcludedDirectories = config.ExcludedDirectories, DeleteMissingFiles = delete };
            SyncService sync = Sync(folder);
            if (specificFiles == null)
            {
                SyncResult all = skipIntegrity
                    ? await sync.SyncChangedAsync(publish, token, cancellation, null).ConfigureAwait(false)
                    : await sync.SyncAsync(publish, token, cancellation, null).ConfigureAwait(false);
                return new PublicationResult { Count = all.ChangedFiles };
            }
            string self = Path.GetFileName(SelfUpdateInstall.Executable);
            string[] updaters = specificFiles.Where(name => string.Equals(Path.GetFileName(name), self, StringComparison.OrdinalIgnoreCase)).ToArray();
            // "This updater" is the running EXE, wherever the client folder is.
            if (updaters.Length > 0)
            {
                log(Locale.T("Публикуем апдейтер…"), "info");
                await new UpdaterPublisher(UpdaterRepository.BaseUrl(), token, UpdaterPublisher.DefaultTimeout).PublishAsync(publish, SelfUpdateInstall.Executable, cancellation).ConfigureAwait(false);
            }
            // The fixed selection names files a client folder may not hold; those are left out.
            string[] files = specificFiles.Except(updaters).Select(name => Path.Combine(folder, name)).Where(File.Exists).ToArray();
            int sent = updaters.Length > 0 ? 1 : 0;
            if (files.Length == 0) return new PublicationResult { Count = sent };
            // A selection never deletes anything for players.
            publish.DeleteMissingFiles = false;
            SyncResult selected = await sync.SyncSelectedAsync(publish, token, files, cancellation, null).ConfigureAwait(false);
            return new PublicationResult { Count = sent + selected.ChangedFiles };
        }
    }

    /// <summary>Reads a ready client folder for the admin panel.</summary>
    internal sealed class FileManifestBuilder
    {
        readonly string root;

        internal FileManifestBuilder(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// Files written since the client's launcher executable, itself included; empty when the
        /// executable is missing, so a folder without it is never taken for a client.
        /// </summary>
        internal List<string> GetFilesModifiedSinceLastLauncher()
        {
            string launcher = Path.Combine(root, ClientProfiles.Active.Executable);
            if (!File.Exists(launcher)) return new List<string>();
            DateTime since = File.GetLastWriteTimeUtc(launcher);
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(file => File.GetLastWriteTimeUtc(file) >= since).Select(file => PathSafety.MakeRelative(root, file)).ToList();
        }
    }

    /// <summary>Where the updater itself is published.</summary>
    internal static class UpdaterRepository
    {
        /// <summary>The web address of the repository whose release carries the updater.</summary>
        internal static string BaseUrl()
        {
            return "https://github.com/" + EmbeddedUpdateSource.Repository;
        }
    }

    /// <summary>
    /// Publishes an updater build: TalroNo-&lt;version&gt;.exe and its updater-&lt;version&gt;.json
    /// (UpdaterRelease) into the release, then the release index. Running updaters take the
    /// newest description above their own version.
    /// </summary>
    internal sealed class UpdaterPublisher
    {
        // The EXE is at most 64 MiB; this bounds the whole publication, not a single request.
        internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

        readonly RepositoryRef repository;
        readonly string token;
        readonly TimeSpan timeout;
        /// <summary>A null handler reaches GitHub; checks pass one of their own.</summary>
        internal HttpMessageHandler Handler;

        internal UpdaterPublisher(string baseUrl, string token, TimeSpan timeout)
        {
            repository = RepositoryRef.Parse(new Uri(baseUrl).AbsolutePath.Trim('/'));
            this.token = token;
            this.timeout = timeout;
        }

        internal async Task PublishAsync(UpdaterConfig config, string executable, CancellationToken cancellation)
        {
            UpdaterRelease published = UpdaterRelease.FromFile(executable);
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (GitHubReleaseClient client = GitHubReleaseClient.Create(Handler))
            {
                limit.CancelAfter(timeout);
                try
                {
                    GitHubRelease release = await client.GetReleaseApiAsync(repository, config.ReleaseTag, token, limit.Token).ConfigureAwait(false)
                        ?? await client.CreateReleaseAsync(repository, config.ReleaseTag, token, limit.Token).ConfigureAwait(false);
                    // Publishing a version again replaces its own two assets; other versions stay.
                    foreach (GitHubAsset asset in release.assets.Where(a => a.name == published.Asset || a.name == published.ManifestName).ToList())
                        await client.DeleteAssetAsync(repository, asset.id, token, limit.Token).ConfigureAwait(false);
                    // The EXE goes first: the description is what makes it visible to players.
                    await client.UploadAssetAsync(repository, release, published.Asset, executable, token, limit.Token).ConfigureAwait(false);
                    await client.UploadBytesAsync(repository, release, published.ManifestName, Encoding.UTF8.GetBytes(JsonStore.Serialize(published)), token, limit.Token).ConfigureAwait(false);
                    await client.PublishReleaseIndexAsync(repository, release, token, limit.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    throw new TimeoutException(Locale.T("GitHub не ответил вовремя. Апдейтер не опубликован."));
                }
            }
        }
    }
}
