/*
 * Downloads a sample of files from the live published client release into a scratch folder and
 * checks each one's size and SHA-256 against the manifest, logging progress to probe.txt. It
 * points the shared AppPaths at that folder, reads the release snapshot through UpdateService with
 * a GitHubReleaseClient, and fetches files one at a time through ResumableFiles. The first
 * mismatch or any exception ends the run with 1; 0 means every sampled file matched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TalroNo;

namespace Brinevan
{
    internal static class SelfHostedProbe
    {
        // Reads the published release, downloads a sample of files through
        // ResumableFiles and verifies size and SHA-256.  The return value is
        // the verdict.
        internal static int Run(string folder, int count)
        {
            StringBuilder log = new StringBuilder();
            // Rewrites probe.txt with the whole log after every line, so the file shows progress
            // so far even if the run stops midway; the first call comes after the folder is
            // created below.
            Action<string> line = (s) => { log.AppendLine(s); File.WriteAllText(Path.Combine(folder, "probe.txt"), log.ToString()); };
            Directory.CreateDirectory(folder);
            // AppPaths is static state, and it is pointed at the probe folder before any service
            // or downloader is constructed.
            AppPaths.ClientRoot = folder;
            AppPaths.GameDirectory = "system";
            try {
                var service = new UpdateService(null);
                var config = new UpdaterConfig();
                using (var client = new GitHubReleaseClient()) {
                    var snapshot = service.ReadReleaseAsync(client, config,
                        System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    var manifest = snapshot.Manifest;
                    line("release assets: " + snapshot.Release.assets.Count
                        + ", manifest " + manifest.Version
                        + " schema " + manifest.SchemaVersion
                        + ", files " + manifest.Files.Count
                        + ", total " + (manifest.Files.Sum((f) => f.Size) / 1048576) + " MiB");

                    // Small files for speed, plus one file between 8 and 64 MiB.
                    var loose = manifest.Files.Where(f => f.Size > 0 && f.Size < 8L << 20)
                        .OrderBy(f => f.Path.GetHashCode()).ToList();
                    // With count 0 or no small files, only the mid-size file is checked; if there
                    // is none either, the loop is skipped and the probe still reports OK.
                    var take = loose.Take(count).ToList();
                    // Adds the smallest file of 8 to 64 MiB (8L << 20 is 8,388,608 bytes) when the
                    // manifest has one, so at least one larger download is exercised.
                    var multiPart = manifest.Files.Where(f => f.Size >= 8L << 20 && f.Size < 64L << 20)
                        .OrderBy(f => f.Size).FirstOrDefault();
                    if (multiPart != null) take.Add(multiPart);
                    var resumable = new ResumableFiles(client, snapshot.Release, manifest.Source, manifest.ZipIndex, null);
                    // Totals the byte counts passed to the progress callback; Interlocked.Add
                    // keeps the sum correct if the callback runs on other threads.
                    long received = 0;
                    foreach (var r in take) {
                        string file = resumable.PrepareAsync(r,
                            (n) => System.Threading.Interlocked.Add(ref received, n), (f) => {}, System.Threading.CancellationToken.None, null).GetAwaiter().GetResult();
                        string actualSha = HashUtil.ComputeSha256(file);
                        // Both length and hash must match, and the hex digests are compared
                        // without regard to case.
                        bool ok = new FileInfo(file).Length == r.Size
                            && string.Equals(actualSha, r.Sha256, StringComparison.OrdinalIgnoreCase);
                        line((ok ? "OK   " : "FAIL ") + r.Path + "  " + r.Size + " B");
                        // Stops at the first mismatch, so files after it are never checked.
                        if (!ok) return 1;
                    }
                    line("downloaded " + received + " bytes (compressed) for " + take.Sum(f => f.Size) + " bytes of files");
                    line("PROBE OK");
                    return 0;
                }
            }
            catch (Exception ex) {
                // Any failure, including a release read or download error, is logged with the full
                // exception text and yields 1.
                line("PROBE FAILED: " + ex);
                return 1;
            }
        }
    }
}
