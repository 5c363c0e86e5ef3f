using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroNo;

namespace Brinevan
{
    /// <summary>
    /// The client update from the embedded source (password gate, cancel, install, repair, version
    /// check) against a release served by a local handler, and the manifest rules.
    /// </summary>
    internal static class UpdateServiceTests
    {
        const string Password = "0123456789abcdef0123456789abcdef";

        internal static void Run(string folder, Action<bool, string> assert)
        {
            string oldRoot = AppPaths.ClientRoot;
            AppPaths.ClientRoot = Path.Combine(folder, "update-client"); AppPaths.GameDirectory = "system";
            try { Flow(AppPaths.ClientRoot, assert); }
            finally { AppPaths.ClientRoot = oldRoot; }
            Rules(assert);
            ManifestToken(Path.Combine(folder, "manifest-token"), assert);
        }

        static void ManifestToken(string client, Action<bool, string> assert)
        {
            byte[] data = Encoding.UTF8.GetBytes("mirrored file");
            var manifest = new Manifest { version = "r1", files = new List<ManifestFile> {
                new ManifestFile { path = "system/a.dat", size = data.Length, sha256 = HashUtil.ComputeSha256(data), url = "https://mirror.fixture/a.dat" },
                new ManifestFile { path = "system/b.dat", size = data.Length, sha256 = HashUtil.ComputeSha256(data) } } };
            var feed = new Feed(); feed.Files["m.json"] = Encoding.UTF8.GetBytes(Storage.Json().Serialize(manifest)); feed.Files["a.dat"] = feed.Files["b.dat"] = data;
            using (var updater = new Updater(client, "https://updates.fixture/m.json", p => { }, new System.Net.Http.HttpClient(feed), "secret"))
                updater.Apply(updater.Check(CancellationToken.None).GetAwaiter().GetResult(), CancellationToken.None).GetAwaiter().GetResult();
            assert(feed.Log.SequenceEqual(new[] { "updates.fixture Bearer secret", "mirror.fixture ", "updates.fixture Bearer secret" }), "the manifest token goes to the manifest's host only");
        }

        static void Flow(string client, Action<bool, string> assert)
        {
            byte[] a = Encoding.UTF8.GetBytes("fresh client payload"), b = Encoding.UTF8.GetBytes("second file");
            var manifest = new UpdateManifest { Version = "v2", Source = "fixture/client-latest", DeletedFiles = { "system/old.dat" } };
            manifest.Files.Add(Record("system/a.dat", a, 0)); manifest.Files.Add(Record("system/b.dat", b, a.Length));
            var feed = new Feed(); feed.Files["m"] = Encoding.UTF8.GetBytes(JsonStore.Serialize(manifest)); feed.Files["p"] = a.Concat(b).ToArray();
            var release = new GitHubRelease { id = 1, tag_name = "client-latest" };
            release.assets.Add(new GitHubAsset { id = 2, name = "manifest-v2.json", size = feed.Files["m"].Length, browser_download_url = "https://downloads.fixture/m" });
            release.assets.Add(new GitHubAsset { id = 3, name = "pack.bin", size = feed.Files["p"].Length, browser_download_url = "https://downloads.fixture/p" });
            feed.Files["release.json"] = Encoding.UTF8.GetBytes(JsonStore.Serialize(release));
            string aPath = Path.Combine(client, "system", "a.dat"), oldPath = Path.Combine(client, "system", "old.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(aPath)); File.WriteAllText(aPath, "stale"); File.WriteAllText(oldPath, "old");
            // The build's password gate: a public salt and the SHA-256 of salt and password.
            byte[] salt = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            Directory.CreateDirectory(AppPaths.WorkDirectory);
            File.WriteAllText(Path.Combine(AppPaths.WorkDirectory, "ue5-update-auth.json"), JsonStore.Serialize(new UpdatePasswordGate { Schema = 1, Salt = Convert.ToBase64String(salt),
                Verifier = HashUtil.ComputeSha256(salt.Concat(Encoding.ASCII.GetBytes(Password)).ToArray()) }));
            Func<GitHubReleaseClient> clients = () => new GitHubReleaseClient(feed, false);
            var service = new UpdateService { Clients = clients }; var config = new UpdaterConfig();
            assert(service.CheckAsync(config, CancellationToken.None).GetAwaiter().GetResult() == UpdateAvailability.Outdated, "version check reports a client behind the published manifest as outdated");
            var cancel = new CancellationTokenSource();
            var updater = new GitHubUpdater(p => { if (p.StatusText == "Загрузка обновления") cancel.Cancel(); }, clients);
            UpdatePasswordChallenge challenge = updater.GetPasswordChallengeAsync(config, false, CancellationToken.None).GetAwaiter().GetResult();
            assert(challenge.RequiresPassword && challenge.Version == "v2", "client built with an update password asks for it before updating");
            Func<Action, Type> fails = action => { try { action(); return null; } catch (Exception ex) { return ex.GetType(); } };
            Func<bool> untouched = () => File.ReadAllText(aPath) == "stale" && File.Exists(oldPath) && !File.Exists(AppPaths.InstalledManifestPath);
            assert(fails(() => updater.UpdateAsync(config, CancellationToken.None, false, new string('f', 32)).GetAwaiter().GetResult()) == typeof(UnauthorizedAccessException) && untouched(),
                "wrong update password downloads and changes nothing");
            assert(typeof(OperationCanceledException).IsAssignableFrom(fails(() => updater.UpdateAsync(config, cancel.Token, false, Password).GetAwaiter().GetResult())) && untouched(),
                "cancelled download leaves the client as it was");
            updater = new GitHubUpdater(p => { }, clients);
            updater.UpdateAsync(config, CancellationToken.None, false, Password).GetAwaiter().GetResult();
            assert(File.ReadAllBytes(aPath).SequenceEqual(a) && File.ReadAllBytes(Path.Combine(client, "system", "b.dat")).SequenceEqual(b) && !File.Exists(oldPath) &&
                service.CheckAsync(config, CancellationToken.None).GetAwaiter().GetResult() == UpdateAvailability.Current, "update installs verified files, removes deleted ones and then checks current");
            // Same size, other bytes: only the repair's full SHA-256 pass can see it.
            File.WriteAllText(aPath, new string('x', a.Length));
            updater.UpdateAsync(config, CancellationToken.None, true, Password).GetAwaiter().GetResult();
            assert(File.ReadAllBytes(aPath).SequenceEqual(a), "repair restores a same-size damaged file by its SHA-256");
        }

        static UpdateFileRecord Record(string path, byte[] data, long offset)
        {
            return new UpdateFileRecord { Path = path, Size = data.Length, Sha256 = HashUtil.ComputeSha256(data),
                Chunks = { new UpdateChunkRecord { Bundle = "pack.bin", Offset = offset, Size = data.Length } } };
        }

        static void Rules(Action<bool, string> assert)
        {
            Func<UpdateManifest, bool> rejected = m => { try { ManifestValidator.Validate(m); return false; } catch (InvalidDataException) { return true; } };
            var shortChunk = new UpdateManifest(); shortChunk.Files.Add(Record("system/a.dat", new byte[4], 0)); shortChunk.Files[0].Size = 5;
            var twice = new UpdateManifest(); twice.Files.Add(Record("system/a.dat", new byte[4], 0)); twice.Files.Add(Record("SYSTEM/A.dat", new byte[4], 4));
            assert(rejected(shortChunk) && rejected(twice), "manifest with chunks that miss the file size or a path listed twice is rejected");
        }

        /// <summary>Serves release files by the last segment of their address, with byte ranges.</summary>
        sealed class Feed : HttpMessageHandler
        {
            internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            internal readonly List<string> Log = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Log.Add(request.RequestUri.Host + " " + request.Headers.Authorization);
                byte[] body = Files[request.RequestUri.Segments.Last()];
                RangeItemHeaderValue range = request.Headers.Range == null ? null : request.Headers.Range.Ranges.First();
                if (range == null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
                var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body, (int)range.From.Value, (int)(range.To.Value - range.From.Value + 1)) };
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(range.From.Value, range.To.Value, body.Length);
                return Task.FromResult(response);
            }
        }
    }
}
