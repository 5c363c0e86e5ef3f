/*
 * Runs end-to-end checks of the updater's publish, install, repair, deletion and launch logic
 * against temporary folders, and reports each outcome through the supplied assert callback instead
 * of stopping at the first failure. Run builds a small source tree and packs it into ZIP chunk
 * bundles. It then stages and verifies those bundles, and drives change detection, transactional
 * install, deletion, executable selection and game-folder mapping against a client folder held in
 * the shared AppPaths statics. SelectedPublishing covers publishing only chosen files and merging
 * them into an existing remote manifest for schemas 2 and 3. Live is a separate read-only probe of
 * a real release. Later steps in Run depend on files, manifests and config left behind by earlier
 * steps, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalroNo;

namespace Brinevan
{
    /// <summary>
    /// Holds the updater's integration checks. Every check calls assert(condition, message), while
    /// exceptions from setup or validation calls still escape to the caller.
    /// </summary>
    internal static class GitHubTests
    {
        /// <summary>
        /// Each step builds on the state left by the one before it. BuildZipBundles fills the
        /// remote list that the manifest wraps. The first ApplyTransaction gives the client its
        /// files. The personal INI text written after install is checked again only after the
        /// deletion cycle.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            // Runs the release metadata checks first with the same callback. They are not given
            // the working folder.
            ReleaseMetadataTests.Run(assert);
            string client = Path.Combine(folder, "github-client");
            // ClientRoot is shared static state. It is cleared at the end, and the transaction test
            // points it at another folder.
            Directory.CreateDirectory(client); AppPaths.ClientRoot = client;
            // Both services are created with a null first argument and are reused by every later
            // step, including SelectedPublishing, which receives sync.
            UpdateService service = new UpdateService(null); SyncService sync = new SyncService(null, 8);
            string source = Path.Combine(folder, "github-source"); Directory.CreateDirectory(source);
            // The three fixtures are a normal payload, an INI whose extension is upper case, and a
            // zero-byte file. The later IsIni assertions expect the upper-case .INI to count as an
            // INI.
            List<LocalFileRecord> files = new List<LocalFileRecord>(); string[] paths = new[] { "system/a.bin", "system/options.INI", "system/empty.bin" };
            foreach (string relative in paths)
            {
                // SafePath maps the relative path under the source folder. If GetDirectoryName
                // returns null, the source folder is created instead.
                string path = Updater.SafePath(source, relative); Directory.CreateDirectory(Path.GetDirectoryName(path) ?? source);
                // Only empty.bin gets zero bytes. Each other file gets text that includes its own
                // path, so no two payloads share a hash.
                File.WriteAllText(path, relative.EndsWith("empty.bin", StringComparison.Ordinal) ? string.Empty : "new payload " + relative);
                // Each record keeps the published relative path next to the real disk path, with
                // the size and SHA-256 taken from disk. These records are the only input the
                // bundle builder reads.
                files.Add(new LocalFileRecord { RelativePath = relative, FullPath = path, Size = new FileInfo(path).Length, Sha256 = HashUtil.ComputeSha256(path) });
            }
            string bundles = Path.Combine(folder, "github-bundles"); string staged = Path.Combine(folder, "github-staged"); string rollback = Path.Combine(folder, "github-rollback");
            Directory.CreateDirectory(bundles); Directory.CreateDirectory(staged); Directory.CreateDirectory(rollback);
            // Starts empty. BuildZipBundles appends one record per file with its chunks, and the
            // manifest below wraps this same list object.
            List<UpdateFileRecord> remote = new List<UpdateFileRecord>();
            // A null ZIP index is passed because no earlier bundles exist to preserve.
            List<BundleBuild> builds = sync.BuildZipBundles(files, remote, bundles, CancellationToken.None, null);
            UpdateManifest manifest = new UpdateManifest { SchemaVersion = 2, Version = "v1", Source = "fixture/client-latest", Files = remote };
            ManifestValidator.Validate(manifest);
            // Even the small first payload must be split into more than one chunk, and more than
            // one bundle must be produced, while the manifest still validates as schema 2.
            assert(remote[0].Chunks.Count > 1 && builds.Count > 1, "legacy ZIP chunk publisher splits files and preserves schema 2");
            Dictionary<string, string> verified = service.StageAndVerify(remote, bundles, staged, CancellationToken.None);
            assert(remote.All(f => HashUtil.ComputeSha256(verified[f.Path]) == f.Sha256), "ZIP chunks including empty files reassemble with verified hashes");
            // The client folder is still empty, so a non-repair pass must report all three files
            // as missing.
            List<UpdateFileRecord> first = service.FindChangedFiles(manifest, CancellationToken.None, false);
            assert(first.Count == 3 && first.Any(f => UpdateService.IsIni(f.Path)), "first update includes missing INI defaults");
            string aPath = Path.Combine(client, "system", "a.bin"); Directory.CreateDirectory(Path.GetDirectoryName(aPath)!);
            File.WriteAllText(aPath, new string('x', (int)remote[0].Size)); // Same size, different bytes
            // No installed manifest exists yet, so the check cannot trust sizes alone and must
            // compare content for the same-size file.
            assert(service.FindChangedFiles(manifest, CancellationToken.None, false).Any(f => f.Path == "system/a.bin"), "first baseline detects outdated files even when sizes match");
            // Removes the corrupted copy so the first install writes a.bin fresh from the staged
            // data.
            File.Delete(aPath);
            // Installs the three files from the staged map, with no deletions, using rollback as
            // the backup folder. InstalledManifestPath is derived from the ClientRoot set above.
            UpdateService.ApplyTransaction(client, AppPaths.InstalledManifestPath, manifest, first, new List<string>(), verified, rollback);
            // Compares the installed INI with the original source file, not with the staged copy.
            assert(File.ReadAllText(Path.Combine(client, "system", "options.INI")) == File.ReadAllText(files[1].FullPath), "missing INI default is installed");
            File.WriteAllText(Path.Combine(client, "system", "options.INI"), "personal settings");
            string retainedA = Path.Combine(client, "system", "a.bin");
            // The exclusive lock makes any open of a.bin fail, so a count of zero shows that a
            // non-repair check neither reads nor hashes unchanged files. It also shows that the
            // INI rewritten above is left alone.
            using (var locked = new FileStream(retainedA, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                assert(service.FindChangedFiles(manifest, CancellationToken.None, false).Count == 0, "unchanged published files are not opened or hashed");
            // Same size again, so only the repair pass (true) is expected to catch it; the normal
            // pass above returned nothing.
            File.WriteAllText(retainedA, new string('x', (int)remote[0].Size));
            // The true argument selects the repair pass.
            List<UpdateFileRecord> repair = service.FindChangedFiles(manifest, CancellationToken.None, true);
            // Exactly one path is expected. The INI also differs from its published hash, but
            // repair must not list it.
            assert(repair.Select(f => f.Path).SequenceEqual(new[] { "system/a.bin" }), "full repair detects same-size corruption and preserves existing INI");
            File.Delete(retainedA);
            // The same repair pass must also report a file deleted after install as needing
            // download.
            assert(service.FindChangedFiles(manifest, CancellationToken.None, true).Count == 1, "explicit repair recovers files removed after installation");
            // Puts a.bin back with different content and a different size. It stays on disk so the
            // deletion test below can remove it.
            File.WriteAllText(retainedA, "outdated payload");
            // A serialize and deserialize round trip gives an independent copy. Edits to advanced
            // then cannot reach manifest or the remote list it shares.
            UpdateManifest advanced = JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));
            // Jumps from v1 to v3 and gives the first file a different 64-character hash, so
            // detection has to rely on the hash rather than on a version step.
            advanced.Version = "v3"; advanced.Files[0].Sha256 = new string('f', 64);
            assert(service.FindChangedFiles(advanced, CancellationToken.None, false).Count == 1, "skipping releases still detects changed remote hashes");
            advanced.Files[1].Sha256 = new string('e', 64); // Published INI default changed
            // After the INI's published hash also changes, the count must stay at 1, which shows
            // the INI is not queued.
            assert(service.FindChangedFiles(advanced, CancellationToken.None, false).Count == 1, "changed INI is not overwritten with preserve enabled");
            // Even with the flag off, full repair must leave the INI alone. The flag is restored
            // right after because later calls reuse this manifest.
            manifest.PreserveIni = false;
            assert(!service.FindChangedFiles(manifest, CancellationToken.None, true).Any(f => UpdateService.IsIni(f.Path)), "legacy disabled INI protection still preserves personal settings during full repair");
            manifest.PreserveIni = true;
            // An empty local set means no managed file exists in the publish source. The call
            // fills publish with the records it keeps and returns the paths it would delete.
            UpdaterConfig config = new UpdaterConfig(); List<UpdateFileRecord> publish = new List<UpdateFileRecord>(); List<string> deleted = SyncService.RetainOrDeleteMissing(config, manifest, new HashSet<string>(), publish);
            assert(deleted.Count == 0 && publish.Count == 3, "default publish retains missing managed files and INI defaults");
            // With DeleteMissingFiles on, the two non-INI files go to the deletion list and only
            // the INI is kept in publish.
            config.DeleteMissingFiles = true; publish.Clear(); deleted = SyncService.RetainOrDeleteMissing(config, manifest, new HashSet<string>(), publish);
            assert(deleted.Count == 2 && publish.Count == 1 && UpdateService.IsIni(publish[0].Path), "deletion requires opt-in and INI defaults are retained without deletion");
            // Every fixture path is under system, so excluding that directory must leave nothing
            // to delete.
            config.ExcludedDirectories = "system"; publish.Clear();
            assert(SyncService.RetainOrDeleteMissing(config, manifest, new HashSet<string>(), publish).Count == 0, "excluded directories cannot be deleted by publication");
            // The deletion manifest keeps whatever the last call retained, minus a.bin, and names
            // a.bin as the only explicit deletion.
            UpdateManifest deletingManifest = new UpdateManifest { SchemaVersion = 2, Files = publish.Where(f => f.Path != "system/a.bin").ToList(), DeletedFiles = new List<string> { "system/a.bin" } };
            // unmanaged.bin belongs to no manifest. It checks that deletion is driven by
            // DeletedFiles and never by what sits on disk.
            File.WriteAllText(Path.Combine(client, "system", "unmanaged.bin"), "keep"); ManifestValidator.Validate(deletingManifest);
            assert(service.FindObsoleteFiles(deletingManifest).SequenceEqual(new[] { "system/a.bin" }), "only explicit deletion list is considered");
            // No new files and an empty staged map, so this transaction only deletes.
            UpdateService.ApplyTransaction(client, AppPaths.InstalledManifestPath, deletingManifest, new List<UpdateFileRecord>(), service.FindObsoleteFiles(deletingManifest), new Dictionary<string, string>(), rollback);
            assert(!File.Exists(retainedA) && File.Exists(Path.Combine(client, "system", "unmanaged.bin")), "requested deletion leaves unmanaged player files intact");
            assert(File.ReadAllText(Path.Combine(client, "system", "options.INI")) == "personal settings", "INI survives the entire update and deletion cycle");
            // The entry is added to a manifest that has already been validated, so only this
            // change can cause the rejection.
            bool rejected = false; deletingManifest.DeletedFiles.Add("../outside");
            try { ManifestValidator.Validate(deletingManifest); } catch (InvalidDataException) { rejected = true; }
            assert(rejected, "traversal rejected in deletion list");
            // Replacing the whole list, rather than adding to it, makes sure the traversal entry
            // does not cause this second rejection.
            deletingManifest.DeletedFiles = new List<string> { "TalroNo.exe" }; rejected = false;
            try { ManifestValidator.Validate(deletingManifest); } catch (InvalidDataException) { rejected = true; }
            assert(rejected, "updater cannot delete itself");
            string legacy = Path.Combine(client, "system", "l2.exe"); string uppercase = Path.Combine(client, "system", "L2.bin"); File.WriteAllText(legacy, "fixture");
            assert(AutoLogin.SelectExecutable(client, "system/L2.bin") == legacy, "legacy L2.bin setting selects l2.exe");
            // Each other game folder gets its own l2.exe, yet the legacy setting must still
            // resolve to the copy under system.
            foreach (string gameFolder in new[] { "BrinevanDev", "DrameVex" })
            {
                string copy = Path.Combine(client, gameFolder, "l2.exe"); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.WriteAllText(copy, "fixture");
                assert(AutoLogin.SelectExecutable(client, gameFolder + "/L2.bin") == legacy, "legacy " + gameFolder + " setting selects system/l2.exe");
            }
            // A saved path that climbs out of the client folder must be ignored in favour of
            // system/l2.exe.
            assert(AutoLogin.SelectExecutable(client, "../l2.exe") == legacy, "saved executable path cannot redirect game launch");
            File.WriteAllText(uppercase, "fixture");
            assert(AutoLogin.SelectExecutable(client, "system/l2.exe") == legacy, "existing L2.bin cannot replace l2.exe");
            assert(AutoLogin.SelectExecutable(client, "system/L2.bin") == legacy, "existing L2.bin with legacy setting selects l2.exe");
            // After l2.exe is deleted, the result must still be the l2.exe path even though the
            // file is gone and L2.bin exists.
            File.Delete(legacy); assert(AutoLogin.SelectExecutable(client, "system/l2.exe") == legacy, "missing l2.exe does not fall back to existing L2.bin");
            assert(AutoLogin.SelectExecutable(client, "BrinevanDev/l2.exe") == legacy, "missing system/l2.exe does not fall back to another game folder");
            // Recreates l2.exe for the ResolveGame checks.
            File.WriteAllText(legacy, "fixture");
            // The current process is passed as the launched process. Each check then expects
            // ResolveGame to hand back a process with the same Id instead of waiting for a child
            // process.
            using (Process current = Process.GetCurrentProcess())
            {
                assert((AutoLogin.ResolveGame(current, uppercase, CancellationToken.None).GetAwaiter().GetResult()).Id == current.Id, "direct L2.bin launch does not wait for another child process");
                // L2.bin is deleted first, so the second case runs with only l2.exe present.
                File.Delete(uppercase); assert((AutoLogin.ResolveGame(current, legacy, CancellationToken.None).GetAwaiter().GetResult()).Id == current.Id, "l2.exe-only client uses the same process for autologin");
            }
            // With BrinevanDev selected, published "system/" paths resolve into that folder, and
            // local paths map back to "system/".
            AppPaths.GameDirectory = "BrinevanDev";
            assert(PathSafety.ResolveUnderRoot(client, "system/test.dat") == Path.Combine(client, "BrinevanDev", "test.dat"), "published system files target the selected game folder");
            assert(AppPaths.PublishedGamePath("BrinevanDev/e/test.dat") == "system/e/test.dat", "admin publishes the selected folder using existing system paths");
            // With BrinevanDev selected, excluding it must block deletions of the published
            // system/ paths, just as excluding system did earlier.
            config.ExcludedDirectories = "BrinevanDev"; publish.Clear();
            assert(SyncService.RetainOrDeleteMissing(config, manifest, new HashSet<string>(), publish).Count == 0, "excluded selected system folder cannot become a deletion list");
            // Restores the default game folder before the transaction test points ClientRoot
            // elsewhere.
            AppPaths.GameDirectory = "system";
            // Multi-file transactions must restore the previous state if
            // the final source-to-destination copy fails.
            string txClient = Path.Combine(folder, "transaction-client"); Directory.CreateDirectory(txClient); AppPaths.ClientRoot = txClient;
            // The transaction fixture uses its own client, staging and backup folders, so no
            // earlier files are involved.
            string txStaged = Path.Combine(folder, "transaction-staged"); string txRollback = Path.Combine(folder, "transaction-backups");
            Directory.CreateDirectory(txStaged); Directory.CreateDirectory(txRollback);
            List<UpdateFileRecord> transactionFiles = new List<UpdateFileRecord>(); Dictionary<string, string> transactionStaged = new Dictionary<string, string>();
            // Both files sit directly in the client root. The originals and the staged versions
            // differ only in their prefix.
            foreach (string relative in new[] { "a.bin", "b.bin" })
            {
                File.WriteAllText(Path.Combine(txClient, relative), "original " + relative);
                string temp = Path.Combine(txStaged, relative); File.WriteAllText(temp, "new " + relative);
                transactionStaged[relative] = temp;
                // Size and hash come from the staged new content, so the transaction would accept
                // it if the copy succeeded.
                transactionFiles.Add(new UpdateFileRecord { Path = relative, Size = new FileInfo(temp).Length, Sha256 = HashUtil.ComputeSha256(temp) });
            }
            // This marker text stands in the installed-manifest slot. It must survive a failed
            // install unchanged.
            string txInstalled = Path.Combine(txClient, "installed.json"); File.WriteAllText(txInstalled, "original state");
            bool failed = false;
            // The handle lets others only read b.bin, so replacing b.bin fails while a.bin can
            // still be replaced. The transaction must then throw InvalidOperationException and
            // undo its work.
            using (var busy = new FileStream(Path.Combine(txClient, "b.bin"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try { UpdateService.ApplyTransaction(txClient, txInstalled, new UpdateManifest(), transactionFiles, new List<string>(), transactionStaged, txRollback); } catch (InvalidOperationException) { failed = true; }
            }
            // Restoring a.bin proves the rollback reached files already replaced. The unchanged
            // marker proves the installed state did not advance.
            assert(failed && File.ReadAllText(Path.Combine(txClient, "a.bin")) == "original a.bin" && File.ReadAllText(txInstalled) == "original state", "failed multi-file install rolls back files and does not advance installed version");
            // Runs while ClientRoot still points at the transaction folder. SelectedPublishing
            // saves and restores both statics itself.
            SelectedPublishing(folder, sync, assert);
            // Clears the shared root so that later code sees no client folder.
            AppPaths.ClientRoot = null;
        }
        /// <summary>
        /// Checks publishing of an explicit file selection: which paths are accepted or rejected,
        /// that unselected files are never touched, and how the selection merges with an existing
        /// remote manifest for schema 2 ZIP bundles and schema 3 range bundles.
        /// </summary>
        private static void SelectedPublishing(string folder, SyncService sync, Action<bool, string> assert)
        {
            // The finally block restores these, even when an assertion's setup throws.
            string oldClient = AppPaths.ClientRoot, oldGame = AppPaths.GameDirectory;
            // The local game folder is named systemLocal. With it selected, its files must be
            // published under system/.
            string client = Path.Combine(folder, "selected-client"), game = Path.Combine(client, "systemLocal"); Directory.CreateDirectory(game);
            AppPaths.ClientRoot = client; AppPaths.GameDirectory = "systemLocal";
            try
            {
                // Three selected files: two payloads and a zero-byte INI.
                string[] selected = { Path.Combine(game, "Interface.u"), Path.Combine(game, "root.dll"), Path.Combine(game, "chatfilter.ini") };
                File.WriteAllText(selected[0], "selected interface payload"); File.WriteAllText(selected[1], "selected native payload"); File.WriteAllText(selected[2], string.Empty);
                // Poison locations are kept open/locked. Successful selected
                // publication must never read, lock or even enumerate them.
                string poison = Path.Combine(game, "unselected.bin"), poisonDirectory = Path.Combine(game, "unselected-directory"); Directory.CreateDirectory(poisonDirectory);
                File.WriteAllText(poison, "must not be opened"); string childPoison = Path.Combine(poisonDirectory, "unselected.bin"); File.WriteAllText(childPoison, "must not be scanned");
                var extensions = new ExtensionFilter(".log,.tmp"); var directories = new DirectoryFilter("systemLocal/ignored,system/private");
                // Both poison files are held with FileShare.None for the whole scan. The selection
                // also repeats Interface.u in upper case to test deduplication.
                ClientScanResult local; using (var a = new FileStream(poison, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) using (var b = new FileStream(childPoison, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    local = sync.ScanSelectedFiles(client, selected.Concat(new[] { selected[0].ToUpperInvariant() }), extensions, directories, CancellationToken.None, false);
                // Paths are expected in selection order with the duplicate dropped, each mapped
                // from systemLocal to system.
                assert(local.IncludedFiles.Select(f => f.RelativePath).SequenceEqual(new[] { "system/Interface.u", "system/root.dll", "system/chatfilter.ini" }), "selected publication hashes only the three requested files, deduplicates local paths and maps the selected game folder");
                assert(local.ExcludedPaths.Count == 0 && local.IncludedFiles[2].Size == 0, "selected publication accepts a zero-byte file without scanning unselected locked files or directories");
                // Each RejectSelected call counts only an InvalidDataException as a rejection.
                RejectSelected(sync, client, new string[0], extensions, directories, assert, "empty selection rejected");
                // The sibling folder's name begins with the client root's name, so a plain
                // string-prefix test would wrongly accept it as inside the root.
                RejectSelected(sync, client, new[] { Path.Combine(Path.Combine(folder, "selected-client-other"), "Interface.u") }, extensions, directories, assert, "selected path outside the client root rejected");
                RejectSelected(sync, client, new[] { Path.Combine(client, "TalroNo.exe") }, extensions, directories, assert, "selected updater executable rejected");
                RejectSelected(sync, client, new[] { Path.Combine(client, ".dramevex-updater", "internal.bin") }, extensions, directories, assert, "selected work-directory file rejected");
                RejectSelected(sync, client, new[] { Path.Combine(client, ".git", "config") }, extensions, directories, assert, "selected Git file rejected");
                RejectSelected(sync, client, new[] { Path.Combine(game, "excluded.tmp") }, extensions, directories, assert, "selected excluded extension rejected");
                RejectSelected(sync, client, new[] { Path.Combine(game, "ignored", "file.dat") }, extensions, directories, assert, "selected locally ignored directory rejected");
                RejectSelected(sync, client, new[] { Path.Combine(game, "private", "file.dat") }, extensions, directories, assert, "selected published ignored directory rejected");
                // A file under a real system folder and the selected systemLocal/Interface.u both
                // map to system/Interface.u, so selecting both must be rejected.
                string folderCollisionPath = Path.Combine(client, "system", "Interface.u"); Directory.CreateDirectory(Path.GetDirectoryName(folderCollisionPath)!); File.WriteAllText(folderCollisionPath, "second system folder");
                RejectSelected(sync, client, new[] { selected[0], folderCollisionPath }, extensions, directories, assert, "different local files mapping to one published path rejected");
                // Builds a directory junction with cmd.exe mklink /J, so this step needs Windows.
                // Its output and error text are added to the assertion message for diagnosis.
                string target = Path.Combine(client, "reparse-target"), link = Path.Combine(client, "reparse-link"); Directory.CreateDirectory(target);
                File.WriteAllText(Path.Combine(target, "payload.bin"), "fixture payload");
                using (Process create = Process.Start(new ProcessStartInfo("cmd.exe", "/c mklink /J \"" + link + "\" \"" + target + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!)
                { string output = create.StandardOutput.ReadToEnd(), error = create.StandardError.ReadToEnd(); create.WaitForExit(); assert(create.ExitCode == 0, "selected fixture creates an owned directory junction: " + output + error); }
                // The file itself is an ordinary file, but its parent is the junction, so the scan
                // must refuse it.
                RejectSelected(sync, client, new[] { Path.Combine(link, "payload.bin") }, extensions, directories, assert, "selected normal file under a reparse parent rejected");
                // Cancellation and an unreadable selected file must abort the
                // whole scan. Omitting the file would publish an incomplete
                // compatibility baseline without signaling local lock breakage.
                bool cancelled = false; try { sync.ScanSelectedFiles(client, selected, extensions, directories, new CancellationToken(true), false); } catch (OperationCanceledException) { cancelled = true; }
                assert(cancelled, "selected publication honors cancellation before reading files");
                // An exclusive lock on a selected file must surface as IOException rather than as
                // a silently skipped file.
                bool unreadable = false; using (var locked = new FileStream(selected[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None)) try { sync.ScanSelectedFiles(client, selected, extensions, directories, CancellationToken.None, false); } catch (IOException) { unreadable = true; }
                assert(unreadable, "unreadable selected file aborts instead of publishing a partial selection");
                // A missing selected file also raises IOException, which differs from the
                // InvalidDataException used for rejected selections.
                bool missing = false; try { sync.ScanSelectedFiles(client, new[] { Path.Combine(game, "missing.bin") }, extensions, directories, CancellationToken.None, false); } catch (IOException) { missing = true; }
                assert(missing, "missing selected file aborts instead of being omitted");
                // Case-insensitive set of the three published paths from the successful scan. It
                // drives the merge for both schemas.
                HashSet<string> selectedPaths = new HashSet<string>(local.IncludedFiles.Select(f => f.RelativePath), StringComparer.OrdinalIgnoreCase);
                // Schema 2 and schema 3 exercise their distinct remote packers.
                // Include a file which is not present locally.
                foreach (int schema in new[] { 2, 3 })
                {
                    // Schema 2 refers to ZIP entries by name with offset 0. Schema 3 uses raw .bin
                    // ranges with a byte offset and no entry. DeletedFiles and IgnoredDirectories
                    // are set so the check below can show the policy is unchanged.
                    string extension = schema == 2 ? ".zip" : ".bin"; UpdateManifest remote = new UpdateManifest { SchemaVersion = schema, Source = "fixture/client-latest", PreserveIni = false, IgnoredDirectories = new List<string> { "system/private" }, DeletedFiles = new List<string> { "system/deleted.bin" } };
                    // root.dll is in the selection, so the merge must drop this remote record and
                    // take the locally scanned file in its place.
                    remote.Files.Add(new UpdateFileRecord { Path = "system/root.dll", Sha256 = new string('a', 64), Size = 1, Chunks = new List<UpdateChunkRecord> { new UpdateChunkRecord { Bundle = "pack-selected" + extension, Entry = schema == 2 ? "files/selected.bin" : null, Offset = 0, Size = 1 } } });
                    // Two chunks in two bundles. Their sizes 2 + 3 add up to the record's Size of
                    // 5, and schema 3 gives them byte offsets 37 and 88.
                    remote.Files.Add(new UpdateFileRecord { Path = "system/unselected.dat", Sha256 = new string('b', 64), Size = 5, Chunks = new List<UpdateChunkRecord> { new UpdateChunkRecord { Bundle = "pack-keep" + extension, Entry = schema == 2 ? "files/one.bin" : null, Offset = schema == 3 ? 37 : 0, Size = 2 }, new UpdateChunkRecord { Bundle = "pack-second" + extension, Entry = schema == 2 ? "files/two.bin" : null, Offset = schema == 3 ? 88 : 0, Size = 3 } } });
                    // Present only remotely, so it must be kept even though no local file exists.
                    remote.Files.Add(new UpdateFileRecord { Path = "textures/remote-only.utx", Sha256 = new string('c', 64), Size = 9, Chunks = new List<UpdateChunkRecord> { new UpdateChunkRecord { Bundle = "pack-keep" + extension, Entry = schema == 2 ? "files/remote.bin" : null, Offset = schema == 3 ? 101 : 0, Size = 9 } } });
                    // A zero-byte file with the hash of empty input and no chunks.
                    remote.Files.Add(new UpdateFileRecord { Path = "system/remote-empty.bin", Sha256 = HashUtil.ComputeSha256(new byte[0]), Size = 0 });
                    // The snapshot is compared below. sourcePacks leaves out pack-selected on
                    // purpose: root.dll is selected, so its old bundle is never needed.
                    ManifestValidator.Validate(remote); string serialized = JsonStore.Serialize(remote); HashSet<string> sourcePacks = new HashSet<string>(new[] { "pack-keep" + extension, "pack-second" + extension }, StringComparer.Ordinal);
                    // Copies every record whose path is not in selectedPaths into retained. It
                    // uses sourcePacks to confirm that the bundles those records need are
                    // available.
                    List<UpdateFileRecord> retained = new List<UpdateFileRecord>(); SyncService.RetainUnselectedFiles(remote, selectedPaths, sourcePacks, retained);
                    // Three records remain, in remote order, after root.dll is dropped.
                    assert(retained.Count == 3 && retained.Select(f => f.Path).SequenceEqual(remote.Files.Skip(1).Select(f => f.Path)), "selected merge retains all unselected remote files, including files absent locally, for schema " + schema);
                    // Comparing serialized records checks every field, chunk offsets and entries
                    // included.
                    assert(retained.Select(f => JsonStore.Serialize(f)).SequenceEqual(remote.Files.Skip(1).Select(f => JsonStore.Serialize(f))), "selected merge preserves unselected hashes, sizes and ZIP/range chunks for schema " + schema);
                    // Packaging below appends to and changes retained, so shared file or chunk
                    // objects would leak into remote. The check below depends on these records
                    // being separate copies.
                    assert(!ReferenceEquals(retained[0], remote.Files[1]) && !ReferenceEquals(retained[0].Chunks, remote.Files[1].Chunks) && retained[0].Chunks.Zip(remote.Files[1].Chunks, (a, b) => !ReferenceEquals(a, b)).All(v => v), "selected merge deep-clones unselected file and chunk records for schema " + schema);
                    // Each schema gets its own bundle folder, so bundles from the two passes never
                    // mix.
                    string bundles = Path.Combine(folder, "selected-bundles-" + schema); Directory.CreateDirectory(bundles);
                    // Keyed first by bundle name and then by entry name, both compared ordinally.
                    Dictionary<string, Dictionary<string, ZipLocation>> zipIndex = new Dictionary<string, Dictionary<string, ZipLocation>>(StringComparer.Ordinal);
                    if (schema == 2)
                    {
                        // Seeds an existing bundle's index with offset 7 and length 2. The builder
                        // must keep this entry as it is.
                        zipIndex["pack-keep.zip"] = new Dictionary<string, ZipLocation> { { "files/one.bin", new ZipLocation { Offset = 7, Length = 2, Size = 2, Method = 0 } } };
                        // Appends records for the three locally selected files to retained and
                        // registers any new ZIP bundles in zipIndex.
                        sync.BuildZipBundles(local.IncludedFiles, retained, bundles, CancellationToken.None, zipIndex);
                        assert(zipIndex["pack-keep.zip"]["files/one.bin"].Offset == 7 && zipIndex.Count > 1, "selected ZIP packaging preserves the existing ZIP index and adds only new bundles");
                    }
                    else sync.BuildBundles(local.IncludedFiles, retained, bundles, CancellationToken.None);
                    // Remote had 4 records. The 3 unselected plus the 3 selected make 6, which
                    // equals 4 + 2, and exactly 3 of them carry selected paths.
                    assert(retained.Count == remote.Files.Count + 2 && retained.Count(f => selectedPaths.Contains(f.Path)) == 3, "selected packaging replaces the selected remote record and adds only newly selected files for schema " + schema);
                    // chatfilter.ini is zero bytes, so its packed record has no chunks.
                    assert(retained.Single(f => f.Path == "system/chatfilter.ini").Chunks.Count == 0, "selected zero-byte file needs no ZIP/range chunks for schema " + schema);
                    // The merged list must validate on its own, with the ZIP index supplied only
                    // for schema 2.
                    ManifestValidator.Validate(new UpdateManifest { SchemaVersion = schema, Files = retained, ZipIndex = schema == 2 ? zipIndex : null });
                    // Compares against the snapshot taken before merging, so any shared reference
                    // changed by packaging would show here.
                    assert(JsonStore.Serialize(remote) == serialized, "selected merge and packaging leave the remote baseline and policy unchanged for schema " + schema);
                    // Without pack-second, unselected.dat can no longer be served, and the merge
                    // must throw InvalidDataException instead of dropping the file.
                    bool failed = false; sourcePacks.Remove("pack-second" + extension); try { SyncService.RetainUnselectedFiles(remote, selectedPaths, sourcePacks, new List<UpdateFileRecord>()); } catch (InvalidDataException) { failed = true; }
                    assert(failed, "missing bundle for an unselected remote file aborts selected publication for schema " + schema);
                }
            }
            finally { AppPaths.ClientRoot = oldClient; AppPaths.GameDirectory = oldGame; }
        }
        /// <summary>
        /// Treats only InvalidDataException as a rejection. Any other exception escapes to the
        /// caller, and a scan that returns normally records a failed assertion.
        /// </summary>
        private static void RejectSelected(SyncService sync, string root, IEnumerable<string> selected, ExtensionFilter extensions, DirectoryFilter directories, Action<bool, string> assert, string message)
        { bool rejected = false; try { sync.ScanSelectedFiles(root, selected, extensions, directories, CancellationToken.None, false); } catch (InvalidDataException) { rejected = true; } assert(rejected, message); }
        /// <summary>
        /// Read-only probe of a real release. It writes PASS lines to output only if every step
        /// succeeds, and leaves its unique working folder on disk.
        /// </summary>
        internal static void Live(string output)
        {
            // The working folder sits beside the output file. The GUID suffix keeps each run from
            // reusing old downloads.
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".", "github-live-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
            AppPaths.ClientRoot = folder;
            // This diagnostic is intentionally read-only: it never calls
            // release write methods, so it cannot alter the published update.
            List<string> results = new List<string>();
            using (GitHubReleaseClient client = new GitHubReleaseClient())
            {
                // Fetches the release tagged client-latest with no extra options.
                GitHubRelease release = client.GetReleaseAsync(RepositoryRef.Parse("example-owner/example-releases"), "client-latest", null, CancellationToken.None).GetAwaiter().GetResult();
                // Among the assets accepted as manifest names, it picks the last one in ordinal
                // name order. First throws if there is none.
                GitHubAsset selected = release.assets.Where(a => AppPaths.IsManifestAssetName(a.name)).OrderByDescending(a => a.name, StringComparer.Ordinal).First();
                // Downloads the manifest into memory, decodes it as UTF-8 and deserializes it, and
                // validates it on the next line before using it.
                UpdateManifest manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(client.DownloadAssetBytesAsync(selected, null, CancellationToken.None).GetAwaiter().GetResult()));
                ManifestValidator.Validate(manifest); results.Add("PASS: live GitHub manifest " + manifest.Version + ", schema " + manifest.SchemaVersion + ", files " + manifest.Files.Count);
                // Ordinal lookup by asset name. ToDictionary throws if two assets share a name.
                Dictionary<string, GitHubAsset> assets = release.assets.ToDictionary(a => a.name, StringComparer.Ordinal);
                // Picks the file whose chunks all have a ZIP entry and an existing bundle, and
                // whose distinct bundles add up to the fewest bytes. For example, two chunks in
                // the same 300 KB bundle count as 300 KB, not 600 KB.
                UpdateFileRecord record = manifest.Files.Where(f => f.Chunks.Count > 0 && f.Chunks.All(c => !string.IsNullOrEmpty(c.Entry) && assets.ContainsKey(c.Bundle))).OrderBy(f => f.Chunks.Select(c => c.Bundle).Distinct(StringComparer.Ordinal).Sum(b => assets[b].size)).First();
                // Repeats that sum for the chosen file. Anything over 1 MiB stops the probe before
                // any bundle is downloaded.
                long neededBytes = record.Chunks.Select(c => c.Bundle).Distinct(StringComparer.Ordinal).Sum(b => assets[b].size);
                if (neededBytes > 1048576) throw new InvalidOperationException("No small legacy fixture found; refusing bulk download.");
                // Full package bytes are needed before local reconstruction. The
                // explicit safety check above keeps this deliberately bounded.
                foreach (string bundle in record.Chunks.Select(c => c.Bundle).Distinct(StringComparer.Ordinal)) client.DownloadAssetToFileAsync(assets[bundle], null, Path.Combine(folder, bundle), CancellationToken.None).GetAwaiter().GetResult();
                // Stages from the folder the bundles were saved in. Its result is not used, so the
                // PASS line only records that the call returned.
                string liveStaged = Path.Combine(folder, "staged"); Directory.CreateDirectory(liveStaged);
                new UpdateService(null).StageAndVerify(new List<UpdateFileRecord> { record }, folder, liveStaged, CancellationToken.None);
                results.Add("PASS: downloaded live package bytes " + neededBytes + "; reconstructed SHA-256 matches " + record.Path);
                // Uses the chosen file's first chunk, and the asset holding it, for the resume
                // check.
                ResumableFiles resume = new ResumableFiles(client, release, "live-range-check", null, null); UpdateChunkRecord first = record.Chunks[0]; GitHubAsset asset = assets[first.Bundle];
                // Reads the remote ZIP directory, finds the chunk's entry, and works out where
                // that entry's data starts inside the asset.
                RemoteZip zip = RemoteZip.LoadAsync(client, asset, CancellationToken.None).GetAwaiter().GetResult(); RemoteZipEntry entry = zip.Entries[first.Entry]; long data = RemoteZip.DataOffsetAsync(client, asset, entry, CancellationToken.None).GetAwaiter().GetResult();
                // Writes up to 64 bytes of the entry's data as 0.part to mimic an interrupted
                // download. For example, a 20-byte entry replays 20 bytes and a 5000-byte entry
                // replays 64. A zero-length entry writes no part file.
                int replay = (int)Math.Min(64L, entry.CompressedSize); if (replay > 0) { string dir = resume.FileDirectory(record); Directory.CreateDirectory(dir); File.WriteAllBytes(Path.Combine(dir, "0.part"), client.ReadRangeAsync(asset, data, replay, CancellationToken.None).GetAwaiter().GetResult()); }
                // PrepareAsync should continue after the replayed part. The callback adds up the
                // bytes it still fetches, and the returned path is the prepared file.
                long resumed = 0; string prepared = resume.PrepareAsync(record, n => resumed += n, _ => { }, CancellationToken.None, null).GetAwaiter().GetResult();
                results.Add("PASS: live ZIP entry Range download resumed after " + replay + " bytes, fetched " + resumed + "; SHA-256 " + HashUtil.ComputeSha256(prepared));
                // A mismatch throws here, so the results file is never written.
                if (HashUtil.ComputeSha256(prepared) != record.Sha256) throw new InvalidDataException("Live range file hash mismatch");
                results.Add("Read-only GitHub check; no release changes, no game client installation.");
            }
            // Results are written only after every step has passed. ClientRoot is then cleared,
            // but the working folder is kept.
            File.WriteAllLines(output, results); AppPaths.ClientRoot = null;
        }
    }
}
