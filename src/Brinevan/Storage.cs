/*
 * Keeps the launcher's data in one folder. Settings are saved as plain JSON. Accounts and the
 * support draft are JSON encrypted with Windows DPAPI for the current user, and their plaintext
 * buffers are zeroed after use. Every write goes through WriteAtomic, which writes a temporary
 * file and then swaps it into place. An unreadable settings file is replaced on disk with
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Brinevan {
    public sealed class Account { public string Id { get; set; } public string Label { get; set; } public string Login { get; set; } public string Password { get; set; } }
    public sealed class Settings {
        public string Executable { get; set; }
        public string ManifestSource { get; set; }
        public string SelectedAccount { get; set; }
        public string PublicationFolder { get; set; }
        public bool UpdateIncomplete { get; set; }
        public string UiLanguage { get; set; }
        public string GameLanguage { get; set; }
        public string Renderer { get; set; }
        public bool RememberLaunchChoice { get; set; }
        /// <summary>Access token for a manifest source that needs one; like ManifestSource it is never written to settings.json.</summary>
        public string ManifestToken { get; set; }
        /// <summary>Login server the launch proxy forwards to; null uses L2ChillHardLaunch.DefaultLoginHost. Read from settings.json like ManifestSource.</summary>
        public string LauncherIp { get; set; }
        /// <summary>
        /// These defaults are also what LoadSettings returns when the file is missing or
        /// unparsable.
        /// </summary>
        public Settings() { Executable = "system/l2.exe"; ManifestSource = ""; UiLanguage = "ru"; GameLanguage = "ru"; Renderer = "native"; }
    }
    public sealed class SupportDraft { public string Login { get; set; } public string Subject { get; set; } public string Message { get; set; } }

    public sealed class Storage {
        public readonly string Folder;
        public Storage(string folder) { Folder = folder; }
        /// <summary>The GitHub token is never written to disk, so there is never a saved one.</summary>
        public bool HasGitHubToken { get { return false; } }
        /// <summary>
        /// Each call returns a new serializer whose JSON length limit is 4 * 1024 * 1024 =
        /// 4,194,304 characters.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }

        public Settings LoadSettings() {
            string path = Path.Combine(Folder, "settings.json");
            if (!File.Exists(path)) return new Settings();
            string source = File.ReadAllText(path);
            // Mono reads truncated JSON as a member set to null and reports a wrong top-level
            // type as InvalidCastException; both are unparsable settings too.
            try { Settings loaded = Json().Deserialize<Settings>(source); if (loaded != null && loaded.UiLanguage != null) return loaded; }
            catch (ArgumentException) { }
            catch (InvalidCastException) { }
            catch (InvalidOperationException) { }
            catch (FormatException) { }
            catch (MissingMethodException) { }
            // A file that parses but has no UiLanguage counts as unparsable too. The defaults
            // overwrite it right away, so any other values in the bad file are lost.
            Settings recovered = new Settings();
            SaveSettings(recovered);
            return recovered;
        }
        /// <summary>
        /// Only the listed members are serialized as an anonymous object. ManifestSource,
        /// ManifestToken and LauncherIp are therefore never written, although LoadSettings still
        /// reads them if the file contains them.
        /// </summary>
        public void SaveSettings(Settings value) { WriteAtomic(Path.Combine(Folder, "settings.json"), Encoding.UTF8.GetBytes(Json().Serialize(new { value.Executable, value.SelectedAccount, value.PublicationFolder, value.UpdateIncomplete, value.UiLanguage, value.GameLanguage, value.Renderer, value.RememberLaunchChoice }))); }
        /// <summary>
        /// A missing file yields an empty draft. A file DPAPI cannot decrypt is not handled here,
        /// so the exception reaches the caller.
        /// </summary>
        public SupportDraft LoadSupportDraft() { string path = Path.Combine(Folder, "support-draft.dat"); if (!File.Exists(path)) return new SupportDraft(); byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); try { return Json().Deserialize<SupportDraft>(Encoding.UTF8.GetString(bytes)); } finally { Array.Clear(bytes, 0, bytes.Length); } }
        public void SaveSupportDraft(SupportDraft draft) { byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(draft)); try { WriteAtomic(Path.Combine(Folder, "support-draft.dat"), ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); } finally { Array.Clear(bytes, 0, bytes.Length); } }

        /// <summary>Writes the settings, then the encrypted accounts.</summary>
        public void Save(Settings settings, List<Account> accounts) { SaveSettings(settings); SaveAccounts(accounts); }
        /// <summary>Keeps the manifest revision the profile last planned in full.</summary>
        internal void SaveManifest(ManifestCache cache) { WriteAtomic(Path.Combine(Folder, ManifestCache.FileName), Encoding.UTF8.GetBytes(Json().Serialize(new { cache.Revision }))); }
        public List<Account> LoadAccounts() {
            string path = Path.Combine(Folder, "accounts.dat");
            if (!File.Exists(path)) return new List<Account>();
            // The accounts file can only be decrypted under the same Windows user that saved it,
            // because of DataProtectionScope.CurrentUser.
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try { return Json().Deserialize<List<Account>>(Encoding.UTF8.GetString(bytes)); } finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        public void SaveAccounts(List<Account> accounts) {
            // The finally block zeroes the plaintext JSON bytes even when encryption or the write
            // fails.
            byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(accounts));
            try { WriteAtomic(Path.Combine(Folder, "accounts.dat"), ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); } finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// The temporary name sits beside the target, for example settings.json becomes
        /// settings.json.&lt;32 hex digits&gt;.tmp, so the swap stays in one directory. If the swap
        /// fails, the finally block deletes the temporary file and the target keeps its old
        /// contents.
        /// </summary>
        public static void WriteAtomic(string path, byte[] bytes) { path = Updater.FileSystemPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = Updater.FileSystemPath(path + "." + Guid.NewGuid().ToString("N") + ".tmp"); try { File.WriteAllBytes(temp, bytes); Replace(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        /// <summary>
        /// File.Replace is used when the target exists and File.Move when it doesn't. Any failure
        /// is passed to CaptureFailure with both paths and then rethrown.
        /// </summary>
        public static void Replace(string temp, string destination) { try { if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); } catch (Exception error) { TalroNo.UpdateService.CaptureFailure("replace-file", destination, error, temp); throw; } }
    }
}
