/*
 * Checks ServerPublisher's admin key lookup, policy parsing and local scan, then its compare,
 * publish and recover cycle. The cycle runs against an update server script found on PATH and
 * started as a child process. The key and scan checks need no server. For the rest, a free
 * loopback port is chosen and passed to the publisher through an environment variable, and the
 * check waits until a status command succeeds. It then walks one server state through several
 * publications, so each later check depends on the ones before. The server is killed and the
 * variable restored in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Brinevan
{
    /// <summary>Server publication rules, against the update-server stand-in (stubs/ on PATH)
    /// that this check starts itself.</summary>
    internal static class ServerPublisherTests
    {
        /// <summary>
        /// Any exception counts as a refusal; its type and message are not checked.
        /// </summary>
        static bool Throws(Action action)
        {
            try { action(); return false; }
            catch (Exception) { return true; }
        }

        internal static void Run(string folder, Action<bool, string> assert)
        {
            string dir = Path.Combine(folder, "server-publisher"), keys = Path.Combine(dir, "keys"), root = Path.Combine(dir, "client");
            Directory.CreateDirectory(keys);
            string key = Path.Combine(keys, "admin.key");
            // A five-character file must not count as a key. FindKey must throw for a folder that
            // was never created.
            File.WriteAllText(key, "short");
            bool refused = !ServerPublisher.HasKey(keys) && Throws(() => ServerPublisher.FindKey(Path.Combine(dir, "none")));
            // One 32-hex key is valid, but a second key file in the same folder makes HasKey false
            // again.
            File.WriteAllText(key, Guid.NewGuid().ToString("N"));
            File.WriteAllText(Path.Combine(keys, "b.key"), Guid.NewGuid().ToString("N"));
            refused &= !ServerPublisher.HasKey(keys);
            File.Delete(Path.Combine(keys, "b.key"));
            assert(refused && ServerPublisher.FindKey(keys) == Path.GetFullPath(key),
                "admin key lookup takes the one key of a folder and refuses no key, two keys or a file that is no key");

            // The assertion expects "log, *.TMP" to become ".log, .TMP": the star is dropped, a
            // dot is added and case is kept. Folder names are trimmed of spaces.
            ServerPublisher.Policy policy = ServerPublisher.Policy.Parse("log, *.TMP", " Screenshots ,system/replace");
            // Refused are a folder climbing out with "..", a rooted folder and an extension
            // containing a space.
            assert(policy.ExcludedExtensions == ".log, .TMP" && policy.IgnoredDirectories.SequenceEqual(new[] { "Screenshots", "system/replace" })
                && !ServerPublisher.ValidPolicy(".log", "../up") && !ServerPublisher.ValidPolicy(".log", "C:/x") && !ServerPublisher.ValidPolicy(".a b", ""),
                "publication policy is normalized and refuses climbing or rooted folders and bad extensions");

            // Of these, only system/a.dat and system/b.dat are expected to survive the scan. The
            // rest fall under the ignored folders, the .log exclusion or the updater's own files.
            foreach (string name in new[] { "system/a.dat", "system/b.dat", "system/Screenshots/s.bmp", "system/replace/r.dat", "x.log", "TalroNo.exe", ".dramevex-updater/w" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name)));
                File.WriteAllText(Path.Combine(root, name), "data of " + name);
            }
            // The admin key is copied into the client folder so the scan must also leave it out.
            File.Copy(key, Path.Combine(root, ServerPublisher.KeyFileName));
            var files = ServerPublisher.Scan(root, policy, null, delegate (string s) { }, CancellationToken.None);
            // Paths are sorted before joining because scan order is not asserted.
            assert(string.Join(",", files.Select(f => f.Path).OrderBy(p => p)) == "system/a.dat,system/b.dat"
                && files[0].Hash == TalroNo.HashUtil.ComputeSha256(files[0].Full),
                "scan hashes client files and leaves out excluded files, the updater's own files and the admin key");

            // Each PATH entry is tried for update-server/server.py. The first existing file is
            // used.
            string script = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(p => Path.Combine(p, "update-server", "server.py")).FirstOrDefault(File.Exists);
            if (script == null) throw new FileNotFoundException("stubs/update-server/server.py is not on PATH");
            // Port 0 makes the system pick a free port. The listener is stopped so the server can
            // bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The previous address is kept so finally can restore it.
            string oldAddress = Environment.GetEnvironmentVariable(ServerPublisher.AddressVariable);
            Environment.SetEnvironmentVariable(ServerPublisher.AddressVariable, "http://127.0.0.1:" + port + "/");
            // The server is given the same key file the publisher uses, plus its own data folder
            // under dir.
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --quiet --port " + port + " --data \"" + Path.Combine(dir, "server") + "\" --key-file \"" + key + "\"") { UseShellExecute = false });
            try
            {
                ServerPublisher publisher = new ServerPublisher(root);
                CancellationToken none = CancellationToken.None;
                // Polls status up to 100 times at 100 ms, about 10 seconds, before giving up.
                for (int i = 0; Throws(() => publisher.Command("status", none)); i++)
                {
                    if (i == 100) throw new TimeoutException("update server stand-in did not start");
                    Thread.Sleep(100);
                }
                // A different random key, which the server must refuse.
                string wrong = Path.Combine(dir, "wrong.key");
                File.WriteAllText(wrong, Guid.NewGuid().ToString("N"));
                assert(Throws(() => new ServerPublisher(wrong).Published(none)), "update server refuses a wrong admin key");

                // Both client files are unknown to the server, so two selected additions are
                // expected.
                var changes = publisher.Compare(policy, false, null, none).Result;
                // A dry run must return text starting with "dry-run" while the server still lists
                // nothing.
                string dry = publisher.Publish(changes, policy, null, null, none, "dry-run");
                assert(changes.Count == 2 && changes.All(c => c.Status == ServerPublisher.Statuses.New && c.Selected) && dry.StartsWith("dry-run")
                    && publisher.Published(none).Count == 0, "new client files are compared as selected additions and a dry run stores nothing");

                // After a real publication, a.dat is removed locally and b.dat is edited. The next
                // compare has one of each.
                publisher.Publish(changes, policy, null, null, none, "publish");
                File.Delete(Path.Combine(root, "system/a.dat"));
                File.WriteAllText(Path.Combine(root, "system/b.dat"), "edited");
                changes = publisher.Compare(policy, false, null, none).Result;
                // The removal comes first and is not selected by default. The edit is selected.
                assert(publisher.Published(none).Count == 2 && changes.Count == 2 && changes[0].Delete && !changes[0].Selected
                    && changes[1].Status == ServerPublisher.Statuses.Changed && changes[1].Selected,
                    "published files compare: an edited file is a selected change, a file missing locally an unselected removal");

                // A reserved device name, an updater file and the key name are invalid. b.dat is
                // valid, so it is absent from the joined list.
                var bad = new[] { "system/CON.txt", "TalroNo.exe", "upload_key", "system/b.dat" }
                    .Select(p => new ServerPublisher.Change { Path = p, Full = Path.Combine(root, p), Selected = true }).ToList();
                // Size 20 is the length of "data of system/b.dat", so the stored b.dat is still
                // the first version and nothing was sent.
                assert(publisher.InvalidClientFiles(bad) == "system/CON.txt, TalroNo.exe, upload_key"
                    && Throws(() => publisher.Publish(bad, null, null, null, none, "publish")) && publisher.Published(none)["system/b.dat"]["size"].ToString() == "20",
                    "invalid client files (unsafe names, updater files, the key) stop a publication before anything is sent");

                var result = publisher.Publish(changes, null, none).Result;
                var published = publisher.Published(none);
                // Size 6 is the length of "edited".
                assert(result.Published == 1 && result.Deleted == 1 && published.Count == 1 && published["system/b.dat"]["size"].ToString() == "6",
                    "publication sends the change and the removal");

                // Recovery must restore two files, b.dat at 20 bytes and a.dat. The local a.dat
                // removal is then marked with Recovery.
                string reply = publisher.Command("recover", none);
                changes = publisher.Compare(policy, false, null, none).Result;
                assert(reply.StartsWith("recovered 2") && publisher.Published(none)["system/b.dat"]["size"].ToString() == "20"
                    && changes.Single(c => c.Delete).Recovery != null,
                    "recovery restores what the last publication overwrote or removed and marks it");

                // old.log is published with a null policy, so the .log exclusion does not stop it.
                File.WriteAllText(Path.Combine(root, "old.log"), "log");
                publisher.Publish(new[] { new ServerPublisher.Change { Path = "old.log", Full = Path.Combine(root, "old.log") } }, null, null, null, none, "publish");
                // The list starts with one non-removal entry. The server's old.log must be
                // appended as a removal, giving two.
                var extra = publisher.IncludeExtraServerFilesAsync(changes.Where(c => !c.Delete).ToList(), none, null).Result;
                assert(extra.Count == 2 && extra[1].Path == "old.log" && extra[1].Delete, "server files the exclusions keep out are added as removals");
            }
            finally
            {
                // Runs even when a check throws, so no server process or changed address outlives
                // the check.
                server.Kill();
                Environment.SetEnvironmentVariable(ServerPublisher.AddressVariable, oldAddress);
            }
        }
    }
}
