/*
 * Runs a diagnostic against the publishing server and records each step in a report file. It
 * locates a key, installs it beside the report, asks the server for status and its published file
 * list, then scans the local root under a fixed ignore policy and compares the two. It then sends
 * one small unchanged file with the "dry-run" argument and logs the server's reply. Returns 0 if
 * every step completes and 1 on any exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brinevan {
    static class ServerAdminProbe {
        internal static int Run(string keySource, string root, string report) {
            StringBuilder log = new StringBuilder();
            // The whole log is rewritten to the report on every line, so the report on disk always
            // shows every step reached, even if a later step throws or the process stops.
            Action<string> say = delegate(string s) { log.AppendLine(s); File.WriteAllText(report, log.ToString()); };
            try {
                string key = ServerPublisher.FindKey(keySource);
                say("key found: " + Path.GetFileName(key));
                // The installed key and the scan cache both go in the report's directory, which
                // keeps probe artifacts together.
                string privateKey = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)), "probe-key");
                ServerPublisher.InstallKey(key, privateKey);
                ServerPublisher publisher = new ServerPublisher(privateKey);
                CancellationToken cancellation = CancellationToken.None;
                // Only the first line of the status reply is logged.
                say("status: " + publisher.Command("status", cancellation).Split('\n')[0]);
                var published = publisher.Published(cancellation);
                say("published files: " + published.Count);
                var policy = ServerPublisher.Policy.Parse(".log, .tmp, .bak, .old, .dmp", "Screenshots, Screenshot, replace");
                var files = ServerPublisher.Scan(root, policy, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)), "probe-cache.txt"), delegate(string s) { }, cancellation);
                var changes = ServerPublisher.Compare(files, published, policy);
                say("local files: " + files.Count + ", changed/new: " + changes.Count(c => !c.Delete) + ", missing locally: " + changes.Count(c => c.Delete));
                foreach (var c in changes.Take(5)) say("  " + c.Label);
                // This picks the smallest file under 64 KiB (65536 bytes) that has no pending
                // change. If none qualifies, First() throws InvalidOperationException, which the
                // catch reports as PROBE FAILED with result 1.
                var first = files.Where(f => f.Size < 65536 && !changes.Any(c => c.Path == f.Path)).OrderBy(f => f.Size).First();
                say("re-uploading unchanged file " + first.Path + " with dry-run");
                string result = publisher.Publish(new[] { new ServerPublisher.Change { Path = first.Path, Full = first.Full, Selected = true } }, policy, null, delegate(string s) { say("  " + s); }, cancellation, "dry-run");
                // Newlines in the reply are joined with " | " so the reply fits on one report
                // line.
                say("server: " + result.Replace("\n", " | "));
                say("PROBE OK");
                return 0;
            } catch (Exception error) { say("PROBE FAILED: " + error); return 1; }
        }
    }
}
