using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroNo;

namespace Brinevan
{
    /// <summary>GitHub publication of a small client folder, against an in-process release.</summary>
    internal static class SyncServiceTests
    {
        /// <summary>
        /// Full publish, an unchanged run, a declined and an approved deletion, a selected-file
        /// publish, and updater publication, all against in-memory releases.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            string client = Path.Combine(folder, "publish-client"); Directory.CreateDirectory(Path.Combine(client, "system"));
            File.WriteAllText(Path.Combine(client, "system", "a.bin"), "payload a"); File.WriteAllText(Path.Combine(client, "system", "b.ini"), "defaults");
            FakeRelease github = new FakeRelease();
            // Handler sends every request of the service to the in-memory release.
            SyncService sync = new SyncService(null, client) { Handler = github };
            UpdaterConfig config = new UpdaterConfig { Repository = "owner/releases", ReleaseTag = "client-latest" };
            List<string> removed = null; bool approve = true;
            // The callback records the paths proposed for deletion and answers with approve; a
            // decline makes SyncAsync throw OperationCanceledException.
            Func<int, List<string>, Task<bool>> review = (count, files) => { removed = files; return Task.FromResult(approve); };
            SyncResult first = sync.SyncAsync(config, "token", CancellationToken.None, review).GetAwaiter().GetResult();
            UpdateManifest manifest = github.Manifest();
            // The published bundles must rebuild both files byte for byte.
            string bundles = Path.Combine(folder, "publish-bundles"); Directory.CreateDirectory(bundles);
            // Writes each asset out under its name so StageAndVerify sees the folder a download
            // would produce.
            foreach (GitHubAsset asset in github.Release.assets) File.WriteAllBytes(Path.Combine(bundles, asset.name), github.Data[asset.id]);
            Dictionary<string, string> staged = new UpdateService(null).StageAndVerify(manifest.Files, bundles, Path.Combine(folder, "publish-staged"), CancellationToken.None);
            assert(first.ChangedFiles == 2 && manifest.Files.Count == 2 && File.ReadAllText(staged["system/a.bin"]) == "payload a" && github.Has("release-index.json"),
                "publication uploads bundles, manifest and release index that rebuild the client");
            assert(sync.SyncChangedAsync(config, "token", CancellationToken.None, review).GetAwaiter().GetResult().WasCurrent, "unchanged client publishes nothing");
            // Counting POSTs before the declined run shows it uploaded nothing.
            File.Delete(Path.Combine(client, "system", "a.bin")); config.DeleteMissingFiles = true; approve = false; int before = github.Requests.Count(r => r.StartsWith("POST", StringComparison.Ordinal));
            bool refused = false; try { sync.SyncAsync(config, "token", CancellationToken.None, review).GetAwaiter().GetResult(); } catch (OperationCanceledException) { refused = true; }
            assert(refused && removed.SequenceEqual(new[] { "system/a.bin" }) && github.Requests.Count(r => r.StartsWith("POST", StringComparison.Ordinal)) == before, "declined deletion review uploads nothing");
            approve = true; SyncResult deleting = sync.SyncAsync(config, "token", CancellationToken.None, review).GetAwaiter().GetResult(); manifest = github.Manifest();
            // Replacing the manifest must leave exactly one manifest asset in the release.
            assert(deleting.DeletedFiles == 1 && manifest.DeletedFiles.SequenceEqual(new[] { "system/a.bin" }) && manifest.Files.Single().Path == "system/b.ini" &&
                github.Release.assets.Count(a => AppPaths.IsManifestAssetName(a.name)) == 1, "approved deletion replaces the manifest and keeps the INI default");
            File.WriteAllText(Path.Combine(client, "system", "c.bin"), "payload c");
            // The selection names the launcher file, which the folder lacks, and system/c.bin, so
            // only one file is published.
            PublicationResult chosen = new UpdatePublisher(config.Repository, config.ReleaseTag, config.ExcludedExtensions, config.ExcludedDirectories, (d, t, f) => { }, (t, s) => { }, "token") { Handler = github }
                .PublishAsync(client, false, new[] { ProductManifestPolicy.L2LauncherName, "system/c.bin" }, false, CancellationToken.None).GetAwaiter().GetResult();
            assert(chosen.Count == 1 && github.Manifest().Files.Any(f => f.Path == "system/c.bin"), "selected files publish what the folder holds and leave out the names it lacks");
            UpdaterRelease self = UpdaterRelease.FromFile(SelfUpdateInstall.Executable);
            // A new FakeRelease starts without a release, so the tag lookup answers 404 and the
            // publisher has to create one.
            new UpdaterPublisher(UpdaterRepository.BaseUrl(), "token", UpdaterPublisher.DefaultTimeout) { Handler = github = new FakeRelease() }.PublishAsync(config, SelfUpdateInstall.Executable, CancellationToken.None).GetAwaiter().GetResult();
            assert(github.Has(self.Asset) && JsonStore.Deserialize<UpdaterRelease>(Encoding.UTF8.GetString(github.Bytes(self.ManifestName))).Sha256 == self.Sha256, "updater publication uploads the EXE and its description");
        }

        /// <summary>The release API, uploads and downloads of one GitHub release, kept in memory.</summary>
        sealed class FakeRelease : HttpMessageHandler
        {
            /// <summary>
            /// Null until a POST to /releases creates it; every such POST replaces it with an empty
            /// release of id 7.
            /// </summary>
            internal GitHubRelease Release;
            internal readonly Dictionary<long, byte[]> Data = new Dictionary<long, byte[]>();
            internal readonly List<string> Requests = new List<string>();
            /// <summary>
            /// Upload ids start at 101.
            /// </summary>
            long next = 100;

            internal bool Has(string name) { return Release.assets.Any(a => a.name == name); }
            internal byte[] Bytes(string name) { return Data[Release.assets.Single(a => a.name == name).id]; }
            internal UpdateManifest Manifest() { return JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(Bytes(Release.assets.Single(a => AppPaths.IsManifestAssetName(a.name)).name))); }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                string path = Uri.UnescapeDataString(request.RequestUri.AbsolutePath), name = path.Substring(path.LastIndexOf('/') + 1);
                byte[] body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync();
                Requests.Add(request.Method + " " + request.RequestUri);
                // Answers 404 until a release exists.
                if (path.EndsWith("/releases/tags/client-latest")) return Release == null ? new HttpResponseMessage(HttpStatusCode.NotFound) : Json(Release);
                if (path.EndsWith("/releases")) return Json(Release = new GitHubRelease { id = 7, tag_name = "client-latest" });
                if (path.Contains("/releases/download/")) return Has(name) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Bytes(name)) } : new HttpResponseMessage(HttpStatusCode.NotFound);
                GitHubAsset asset;
                if (request.RequestUri.Host == "uploads.github.com")
                {
                    Release.assets.Add(asset = new GitHubAsset { id = ++next, size = body.Length }); Data[asset.id] = body;
                    // Substring(6) skips the first six characters of the query, such as "?name=",
                    // so uploads must put the name first.
                    name = Uri.UnescapeDataString(request.RequestUri.Query.Substring(6));
                }
                else asset = Release.assets.Single(a => a.id == long.Parse(name));
                if (request.Method == HttpMethod.Delete) { Release.assets.Remove(asset); return new HttpResponseMessage(HttpStatusCode.NoContent); }
                // A PATCH renames the asset to the body's "name".
                if (body != null && request.Method.Method == "PATCH") name = (string)JsonStore.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body))["name"];
                // Owner and repository are path segments 2 and 3: a path starting
                // "/repos/owner/releases/" splits into "", "repos", "owner", "releases", giving
                // "owner/releases".
                asset.name = name; asset.browser_download_url = "https://github.com/" + string.Join("/", path.Split('/').Skip(2).Take(2)) + "/releases/download/client-latest/" + name;
                return Json(asset);
            }

            static HttpResponseMessage Json(object value)
            {
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonStore.Serialize(value), Encoding.UTF8, "application/json") };
            }
        }
    }
}
