/*
 * Checks the launcher's self-update against real files. A console assembly is emitted to disk and
 * described as a release. An in-process HTTP handler serves it so SelfUpdateService can download
 * and verify it into a work folder. Started with an argument, the same program acts as the running
 * window whose exit the install step waits on. The checks share state in order: the first check's
 * work folder is reused by the install step and then removed by CleanCompleted, so they cannot be
 * reordered freely.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroNo;

namespace Brinevan
{
    /// <summary>The launcher's self-update: the check against a release, and the install step.</summary>
    internal static class SelfUpdateTests
    {
        /// <summary>
        /// Each check reports through assert(condition, description) instead of throwing. All files
        /// go under folder/self-update.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            string root = Path.Combine(folder, "self-update");
            string exe = Emit(root, new Version(9, 0, 0, 0));
            // The description is derived from the emitted file, so its Asset, Size and Sha256
            // describe the very bytes the feed serves below.
            UpdaterRelease release = UpdaterRelease.FromFile(exe);
            UpdaterConfig config = new UpdaterConfig { Repository = "fixture/updater", ReleaseTag = "client-latest" };

            // Prepare serves this release's manifest and the emitted bytes, so a correct download
            // must equal exe byte for byte. The assertion compares exactly that.
            PreparedUpdater prepared = Prepare(config, root, release, exe);
            // The work folder must be the one WorkPath gives for its own folder name, that is, a
            // direct child of the root's work area.
            assert(prepared != null && prepared.Release.Version == "9.0.0.0" &&
                SelfUpdateInstall.SamePath(prepared.Directory, SelfUpdateService.WorkPath(root, Path.GetFileName(prepared.Directory))) &&
                File.ReadAllBytes(prepared.Candidate).SequenceEqual(File.ReadAllBytes(exe)),
                "a newer published updater is downloaded into its own work folder as new.exe and verified");

            // Differs from the genuine description only in Sha256. It keeps the 64-character
            // length of a SHA-256 hex digest, so only the value is wrong.
            UpdaterRelease forged = new UpdaterRelease { Schema = 1, Version = release.Version, Asset = release.Asset, Size = release.Size, Sha256 = new string('0', 64) };
            bool refused = false;
            try { Prepare(config, root, forged, exe); }
            catch (InvalidDataException) { refused = true; }
            // Exactly one folder must remain in the work area, the first check's. The refused
            // download's folder must be gone.
            assert(refused && Directory.GetDirectories(SelfUpdateService.WorkPath(root, "")).Length == 1,
                "an updater whose hash differs from its description is refused and its download removed");

            // Same version as the running one, with genuine size and hash, so only the version
            // comparison can make Prepare return null.
            UpdaterRelease same = new UpdaterRelease { Schema = 1, Version = SelfUpdateService.CurrentVersion.ToString(), Asset = "TalroNo-" + SelfUpdateService.CurrentVersion + ".exe", Size = release.Size, Sha256 = release.Sha256 };
            assert(Prepare(config, root, same, exe) == null, "no updater above the running version gives nothing to install");

            // The install step on a copy: the "window" is a child process that lives until its
            // input closes.
            string target = Path.Combine(root, "app", "TalroNo.exe");
            // The target starts with the text "old", so a replacement shows in its content.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, "old");
            // One argument makes the emitted Main block on ReadToEnd of the redirected input. The
            // process lives until StandardInput is closed further down.
            Process window = Process.Start(new ProcessStartInfo(exe, "wait") { UseShellExecute = false, RedirectStandardInput = true });
            string plan = Path.Combine(prepared.Directory, "install.json");
            // ProcessId names the process the install must outlive. Nonce n1 is the value a commit
            // marker must carry to count.
            SelfUpdateInstall.WritePlan(plan, new UpdaterInstallPlan { Nonce = "n1", ProcessId = window.Id, Target = target, Source = prepared.Candidate });
            // Run blocks until it finishes, so it goes on a worker task that the checks below poll
            // through IsCompleted.
            Task<int> install = Task.Run(() => SelfUpdateInstall.Run(plan));
            // The sleeps give the install task time to reach its wait before each marker is
            // written and observed.
            Thread.Sleep(700);
            // A commit marker with the wrong nonce must not release the install.
            SelfUpdateInstall.Marker(prepared.Directory, "commit", "other");
            Thread.Sleep(300);
            bool waited = !install.IsCompleted && File.ReadAllText(target) == "old";
            // The right nonce alone is still not enough while the window process is alive.
            SelfUpdateInstall.Marker(prepared.Directory, "commit", "n1");
            Thread.Sleep(300);
            bool waitedForExit = !install.IsCompleted && File.ReadAllText(target) == "old";
            // Closing the input ends ReadToEnd, so the window exits and the install may proceed.
            window.StandardInput.Close();
            // Result 0 means success. The target must now hold the new bytes, and no target.old
            // backup may be left behind.
            assert(waited && waitedForExit && install.Wait(30000) && install.Result == 0 &&
                File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(exe)) && !File.Exists(target + ".old"),
                "the install step replaces the EXE only after the commit marker and the window's exit");
            // CleanCompleted must remove the finished install's work folder.
            SelfUpdateInstall.CleanCompleted(root);
            assert(!Directory.Exists(prepared.Directory), "a finished install's work folder is cleaned at the next start");

            // A window that exits without committing keeps its EXE.
            string work = SelfUpdateService.WorkPath(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            target = Path.Combine(root, "app", "kept.exe");
            File.WriteAllText(target, "old");
            // window.Id points at a process that has already exited, and this work folder holds no
            // commit marker.
            SelfUpdateInstall.WritePlan(Path.Combine(work, "install.json"), new UpdaterInstallPlan { Nonce = "n2", ProcessId = window.Id, Target = target, Source = exe });
            // Run is called synchronously here. It must return 1 and leave the text "old".
            assert(SelfUpdateInstall.Run(Path.Combine(work, "install.json")) == 1 && File.ReadAllText(target) == "old",
                "without the commit marker the install step leaves the EXE alone once the window has exited");
        }

        /// <summary>
        /// The feed holds exactly two assets keyed by file name: the manifest JSON under
        /// ManifestName and the emitted bytes under Asset. PrepareAsync is awaited synchronously.
        /// </summary>
        static PreparedUpdater Prepare(UpdaterConfig config, string root, UpdaterRelease release, string exe)
        {
            Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>
            {
                { release.ManifestName, Encoding.UTF8.GetBytes(JsonStore.Serialize(release)) },
                { release.Asset, File.ReadAllBytes(exe) }
            };
            // The feed is disposed once PrepareAsync has returned.
            using (Feed feed = new Feed(assets))
                return new SelfUpdateService(feed).PrepareAsync(config, root, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A TalroNo assembly of the given version. With an argument it waits until its input
        /// closes, standing in for the window; without one it exits, as the restarted launcher.
        /// </summary>
        static string Emit(string folder, Version version)
        {
            // AssemblyBuilderAccess.Save lets the dynamic assembly be written into folder. The
            // assembly name and version are what a version reader finds in the file.
            Directory.CreateDirectory(folder);
            string name = "TalroNo-" + version + ".exe";
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("TalroNo") { Version = version }, AssemblyBuilderAccess.Save, folder);
            // Public, abstract and sealed is how a static class appears in metadata.
            TypeBuilder type = assembly.DefineDynamicModule("TalroNo", name).DefineType("Fixture", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            ILGenerator il = main.GetILGenerator();
            Label end = il.DefineLabel();
            // If args.Length is zero, jump straight to the return. Otherwise read standard input
            // to its end and discard the text.
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldlen); il.Emit(OpCodes.Brfalse_S, end);
            il.Emit(OpCodes.Call, typeof(Console).GetProperty("In").GetGetMethod());
            il.Emit(OpCodes.Callvirt, typeof(TextReader).GetMethod("ReadToEnd"));
            il.Emit(OpCodes.Pop);
            il.MarkLabel(end); il.Emit(OpCodes.Ret);
            // CreateType must run before Save. SetEntryPoint with ConsoleApplication makes the
            // saved module an executable.
            type.CreateType();
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save(name);
            return Path.Combine(folder, name);
        }

        /// <summary>The release and its assets, served in-process.</summary>
        sealed class Feed : HttpMessageHandler
        {
            readonly Dictionary<string, byte[]> assets;

            internal Feed(Dictionary<string, byte[]> assets) { this.assets = assets; }

            /// <summary>
            /// Requests are matched on the last path segment only.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // A known asset name returns its bytes. Any other request gets a release listing:
                // id 7, tag client-latest, and each asset with a 1-based id, its byte length and a
                // download URL.
                string name = Path.GetFileName(request.RequestUri.AbsolutePath);
                byte[] body = assets.ContainsKey(name) ? assets[name] : Encoding.UTF8.GetBytes(JsonStore.Serialize(new
                {
                    id = 7, tag_name = "client-latest",
                    assets = assets.Select((asset, index) => new { id = index + 1, name = asset.Key, size = asset.Value.Length,
                        browser_download_url = "https://github.com/fixture/updater/releases/download/client-latest/" + asset.Key })
                }));
                // Every answer is 200, so failures can only come from content checks.
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
            }
        }
    }
}
