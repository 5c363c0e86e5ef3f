/*
 * Runs an end-to-end self-check of account storage, settings, update configuration and the updater
 * against fixtures in a fresh folder beside the output file, then writes the list of passed checks
 * to output. Every check goes through one assert delegate that records a PASS line or throws on
 * the first failure, so a failing run stops at once and never writes the output file. The updater
 * checks reuse one source and client pair, changing files and the manifest step by step, so each
 * step depends on the state the previous one left. Other test classes are run last with the same
 * folder and delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalroNo;

namespace Brinevan
{
    public static class SelfTests
    {
        /// <summary>
        /// Checks that the update repository and release come only from EmbeddedUpdateSource: they
        /// are kept out of the settings and updater JSON, stale values in that JSON are ignored on
        /// load, and the other preferences and policies survive.
        /// </summary>
        internal static void CheckEmbeddedSource(
            string folder, Action<bool, string> assert)
        {
            Storage storage = new Storage(Path.Combine(folder, "config-profile"));
            storage.SaveSettings(new Settings {
                ManifestSource = EmbeddedUpdateSource.Url,
                Executable = "system/l2.exe",
                SelectedAccount = "fixture",
                UpdateIncomplete = true
            });
            string settingsJson = File.ReadAllText(
                Path.Combine(storage.Folder, "settings.json"));
            // The saved JSON must contain neither the text github nor a ManifestSource key, even
            // though a source was set on the object.
            assert(!settingsJson.Contains("github") &&
                !settingsJson.Contains("ManifestSource"),
                "GitHub update source is absent from player settings JSON");
            Settings settings = storage.LoadSettings();
            assert(settings.Executable == "system/l2.exe" &&
                settings.SelectedAccount == "fixture" &&
                settings.UpdateIncomplete,
                "player preferences survive source removal");

            string bundle = Path.Combine(folder, "config-client");
            Directory.CreateDirectory(bundle);
            // ClientRoot is shared static state, so this redirection stays in effect after this
            // method returns.
            AppPaths.ClientRoot = bundle;
            // Writes a config in the older shape, with Repository and ReleaseTag values that
            // differ from the embedded ones, to prove that loading ignores them.
            File.WriteAllText(AppPaths.ConfigPath, JsonStore.Serialize(new {
                Repository = "attacker/fake",
                ReleaseTag = "unsafe",
                ExcludedExtensions = ".log",
                ExcludedDirectories = "Screenshots",
                PreserveIni = true
            }));
            UpdaterConfig loaded = ConfigStore.Load();
            assert(loaded.Repository == EmbeddedUpdateSource.Repository &&
                loaded.ReleaseTag == "client-latest",
                "legacy JSON cannot override the embedded repository or release");
            // Saving the loaded config is what strips the old keys; the reload then confirms the
            // remaining policies were kept.
            ConfigStore.Save(loaded);
            string updaterJson = File.ReadAllText(AppPaths.ConfigPath);
            assert(!updaterJson.Contains("Repository") &&
                !updaterJson.Contains("ReleaseTag"),
                "saving update policies removes GitHub configuration from JSON");
            UpdaterConfig reloaded = ConfigStore.Load();
            assert(reloaded.ExcludedExtensions == ".log" &&
                reloaded.ExcludedDirectories == "Screenshots" &&
                reloaded.PreserveIni,
                "update policies survive source removal");
        }

        /// <summary>
        /// Checks that unreadable settings reset to defaults and are rewritten, that this never
        /// touches accounts.dat, and that I/O errors are not treated as corrupt content.
        /// </summary>
        internal static void CheckSettingsRecovery(
            string folder, Action<bool, string> assert)
        {
            Storage storage = new Storage(
                Path.Combine(folder, "settings-recovery-profile"));
            // The profile folder is new, so this takes the path for a missing settings file.
            Settings missing = storage.LoadSettings();
            assert(missing.UiLanguage == "ru" && missing.Renderer == "native",
                "missing settings use defaults");

            Account account = new Account {
                Id = "recovery-fixture", Label = "Recovery",
                Login = "test_only_login", Password = "test_only_password"
            };
            storage.SaveAccounts(new List<Account> { account });
            string settingsPath = Path.Combine(storage.Folder, "settings.json");
            string accountsPath = Path.Combine(storage.Folder, "accounts.dat");
            // Raw bytes of the account vault, compared after every corrupt load to show that
            // recovery rewrites only settings.json.
            byte[] accountMarker = File.ReadAllBytes(accountsPath);
            storage.SaveSettings(new Settings {
                UiLanguage = "en", Renderer = "dxvk",
                SelectedAccount = account.Id, UpdateIncomplete = true
            });
            byte[] validSettings = File.ReadAllBytes(settingsPath);
            Settings valid = storage.LoadSettings();
            assert(valid.UiLanguage == "en" && valid.Renderer == "dxvk" &&
                    valid.SelectedAccount == account.Id &&
                    valid.UpdateIncomplete,
                "valid settings remain intact");
            // A byte comparison, so even a rewrite that only reformatted valid settings would fail
            // here.
            assert(File.ReadAllBytes(settingsPath).SequenceEqual(validSettings),
                "loading valid settings does not rewrite the file");

            // Cases: NUL bytes, truncated JSON, empty, whitespace only, JSON null, an array, a
            // string, a number, and objects whose fields have the wrong types; each must produce
            // full defaults.
            string[] corrupt = {
                new string('\0', 32), "{\"UiLanguage\":", "", " \r\n", "null",
                "[]", "\"broken\"", "1",
                "{\"UpdateIncomplete\":\"broken\"}",
                "{\"Executable\":{}}"
            };
            for (int i = 0; i < corrupt.Length; i++) {
                // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the
                // test text.
                File.WriteAllText(settingsPath, corrupt[i],
                    new UTF8Encoding(false));
                Settings recovered = storage.LoadSettings();
                assert(recovered.Executable == "system/l2.exe" &&
                        recovered.UiLanguage == "ru" &&
                        recovered.GameLanguage == "ru" &&
                        recovered.Renderer == "native" &&
                        recovered.SelectedAccount == null &&
                        !recovered.UpdateIncomplete &&
                        !recovered.RememberLaunchChoice,
                    "corrupt settings reset to defaults: " + i);
                // Reads the file back with Storage's own serializer, proving that the defaults
                // were written to disk and not only returned.
                Settings onDisk = Storage.Json().Deserialize<Settings>(
                    File.ReadAllText(settingsPath));
                assert(onDisk != null &&
                        onDisk.UiLanguage == "ru" &&
                        onDisk.Renderer == "native",
                    "recovery persists valid settings JSON: " + i);
                // A settings reset leaves the bytes of accounts.dat untouched.
                assert(File.ReadAllBytes(accountsPath).SequenceEqual(accountMarker),
                    "settings recovery preserves account file bytes: " + i);
            }

            List<Account> stillThere = storage.LoadAccounts();
            assert(stillThere.Count == 1 && stillThere[0].Id == account.Id &&
                    stillThere[0].Login == account.Login &&
                    stillThere[0].Password == account.Password,
                "saved accounts remain readable after settings recovery");

            // FileShare.None holds an exclusive handle, so LoadSettings cannot open the file and
            // must let the IOException through instead of resetting the settings.
            using (FileStream locked = new FileStream(settingsPath,
                FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                bool throwsIo = false;
                try { storage.LoadSettings(); }
                catch (IOException) { throwsIo = true; }
                assert(throwsIo, "settings read errors are not treated as corrupt JSON");
            }
        }

        public static void Run(string output)
        {
            // Fixtures go in a GUID-named folder next to output, so repeated runs never share
            // state; the folder is kept and named in the output.
            string baseFolder = Path.GetDirectoryName(Path.GetFullPath(output));
            string folder = Path.Combine(baseFolder, "fixtures-" +
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<string> results = new List<string>();
            // Throwing on the first false condition aborts Run before the results file is written.
            Action<bool, string> assert = delegate(bool condition, string name) {
                if (!condition) throw new Exception("FAIL: " + name);
                results.Add("PASS: " + name);
            };
            Storage storage = new Storage(Path.Combine(folder, "profile"));
            // The Cyrillic label checks that the vault round-trips non-ASCII text.
            Account account = new Account { Id = "fixture", Label = "Моя ЕЕ",
                Login = "test_only_login", Password = "fixture_only_secret_73491" };
            storage.SaveAccounts(new List<Account> { account });
            byte[] vaultBytes =
                File.ReadAllBytes(Path.Combine(storage.Folder, "accounts.dat"));
            string vaultText = Encoding.UTF8.GetString(vaultBytes);
            // The raw vault bytes, decoded as UTF-8, must contain neither the login nor the
            // password in clear text.
            assert(!vaultText.Contains(account.Password) && !vaultText.Contains(account.Login),
                "vault contains no plaintext credentials");
            List<Account> loaded = storage.LoadAccounts();
            assert(loaded.Count == 1 && loaded[0].Password == account.Password &&
                    loaded[0].Label == account.Label, "DPAPI account round trip");
            account.Label = "Другой герой";
            storage.SaveAccounts(new List<Account>{account});
            assert(storage.LoadAccounts()[0].Label == account.Label,
                "atomic account edit");
            // Saving an empty list must leave a vault that still loads, with no accounts.
            storage.SaveAccounts(new List<Account>());
            assert(storage.LoadAccounts().Count == 0, "account removal");
            Settings interrupted = new Settings { UpdateIncomplete = true };
            storage.SaveSettings(interrupted);
            assert(storage.LoadSettings().UpdateIncomplete, "interrupted update state persists");
            CheckSettingsRecovery(folder, assert);
            CheckEmbeddedSource(folder, assert);

            string src = Path.Combine(folder, "source"), dst = Path.Combine(folder, "client");
            Directory.CreateDirectory(Path.Combine(src, "system"));
            Directory.CreateDirectory(Path.Combine(dst, "system"));
            string sourceFile = Path.Combine(src, "system", "fixture.bin");
            string destinationFile = Path.Combine(dst, "system", "fixture.bin");
            File.WriteAllText(sourceFile, "fresh test payload");
            File.WriteAllText(destinationFile, "original copy");
            // The entry is built from the source file, so the client's differing copy must show up
            // as pending.
            ManifestFile entry = new ManifestFile { path = "system/fixture.bin",
                size = new FileInfo(sourceFile).Length,
                sha256 = Updater.Hash(sourceFile, CancellationToken.None) };
            Manifest manifest = new Manifest { version = "fixture.1", files = new List<ManifestFile>{entry}};
            string manifestPath = Path.Combine(src, "manifest.json");
            // Serializes the manifest object again after each change below, so the updater reads
            // the current file list.
            Action writeManifest = delegate {
                File.WriteAllText(manifestPath, Storage.Json().Serialize(manifest),
                    new UTF8Encoding(false));
            };
            writeManifest();
            using (Updater updater = new Updater(dst, manifestPath, delegate(UpdateProgress p) {}))
            {
                UpdatePlan plan = updater.Check(CancellationToken.None).GetAwaiter().GetResult();
                assert(plan.Pending.Count == 1, "modified client file detected");
                updater.Apply(plan, CancellationToken.None).GetAwaiter().GetResult();
                assert(File.ReadAllText(destinationFile) == "fresh test payload", "verified update replaces target");
                // After a successful apply the hashes match, so nothing is pending.
                assert(updater.Check(CancellationToken.None).GetAwaiter().GetResult().Pending.Count == 0, "second check downloads nothing");
                File.Delete(destinationFile);
                UpdatePlan second = updater.Check(CancellationToken.None).GetAwaiter().GetResult();
                assert(second.Pending.Count == 1, "missing client file detected");
                updater.Apply(second, CancellationToken.None).GetAwaiter().GetResult();
                assert(File.Exists(destinationFile), "missing client file installed");

                // Restores the old client bytes and changes the source without updating the
                // manifest, so reapplying the first plan downloads content whose hash does not
                // match; Apply must throw InvalidDataException and leave both the target and no
                // .download files behind.
                File.WriteAllText(destinationFile, "original copy");
                File.WriteAllText(sourceFile, "wrong test payload");
                bool rejected = false;
                try { updater.Apply(plan, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidDataException) { rejected = true; }
                assert(rejected && File.ReadAllText(destinationFile) == "original copy",
                    "corrupt download rejected, original preserved");
                assert(Directory.GetFiles(Path.GetDirectoryName(destinationFile), "*.download").Length == 0,
                    "failed download staging removed");

                // The same entry twice gives two files with one destination, which Check must
                // reject; the duplicate is removed right after so later checks use a valid
                // manifest.
                manifest.files.Add(entry);
                writeManifest();
                rejected = false;
                try { updater.Check(CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidDataException) { rejected = true; }
                assert(rejected, "duplicate manifest destinations rejected");
                manifest.files.RemoveAt(1);
                writeManifest();
            }
            // Paths that leave the client root, are absolute, name an alternate data stream or a
            // reserved device, end in a dot, or hold an empty segment must all be refused by
            // SafePath.
            string[] unsafePaths = {
                "../outside.bin", "system/../../outside", "C:/outside",
                "system/fixture.bin:stream", "system/CON.txt", "system/a.", "system//a"
            };
            foreach (string unsafePath in unsafePaths) {
                bool rejected = false;
                try { Updater.SafePath(dst, unsafePath); }
                catch (InvalidDataException) { rejected = true; }
                assert(rejected, "unsafe destination rejected: " + unsafePath);
            }

            // Restores the source so its hash matches the manifest again; the client file still
            // holds the original copy from the corruption check.
            File.WriteAllText(sourceFile, "fresh test payload");
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (Updater cancellable = new Updater(dst, manifestPath, delegate(UpdateProgress p) {
                // Cancels from inside the progress callback once this stage title is reported, so
                // cancellation happens while Apply is running.
                if (p.Title == "Обновляем клиент") cancel.Cancel();
            })) {
                UpdatePlan plan = cancellable.Check(CancellationToken.None).GetAwaiter().GetResult();
                bool cancelled = false;
                try { cancellable.Apply(plan, cancel.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { cancelled = true; }
                // The target must keep its old content, and no staging file may remain.
                assert(cancelled && File.ReadAllText(destinationFile) == "original copy",
                    "cancellation before commit preserves original");
                assert(Directory.GetFiles(Path.GetDirectoryName(destinationFile), "*.download").Length == 0,
                    "cancelled download staging removed");
            }

            // These share the fixture folder and the assert delegate, so a failure in any of them
            // also stops the run before output is written.
            GitHubTests.Run(folder, assert);
            LaunchOptionsTests.Run(folder, assert);
            VoiceUiStateCleanupTests.Run(folder, assert);
            DownloadTests.Run(folder, assert);
            SyncServiceTests.Run(folder, assert);
            ServerPublisherTests.Run(folder, assert);
            UpdateServiceTests.Run(folder, assert);
            LocaleTests.Run(assert);
            SupportTests.Run(folder, assert);
            DnsRetryTests.Run(assert);
            SelfUpdateTests.Run(folder, assert);
            // Reached only when every check passed; the last line names the fixture folder.
            File.WriteAllLines(output, results.Concat(new[]{"ALL " + results.Count +
                " CHECKS PASSED", "Fixtures: " + folder}));
        }
    }
}
