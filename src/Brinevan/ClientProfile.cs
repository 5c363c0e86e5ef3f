using System;
using System.IO;

namespace Brinevan
{
    // UE5 switching remains in the tree, but only the classic profile is active.
    internal sealed class ClientProfile
    {
        internal readonly string Id, Repository, Executable;
        internal bool IsUe5 { get { return false; } }
        internal string DisplayName { get { return "Lineage 2"; } }
        // Process names (no ".exe") as Process.GetProcessesByName takes them: the login client
        // and the game it starts.
        internal const string GarenaExecutableName = "Garena";
        internal const string LineageExecutableName = "l2";
        internal string ExecutableName { get { return Path.GetFileNameWithoutExtension(Executable); } }
        // The gateway knows each client by its profile id.
        internal string GatewayClientKey { get { return Id; } }
        internal ClientProfile(string id, string repository, string executable)
        {
            Id = id; Repository = repository; Executable = executable;
        }
        internal string ClientRoot(string applicationFolder)
        {
            // IsUe5 is always false, so the client root is the full path of the application folder
            // itself, never a UE5 subfolder.
            return Path.GetFullPath(IsUe5 ? Path.Combine(applicationFolder, "UE5") : applicationFolder);
        }
        internal string ProfileStorage(string dataFolder)
        {
            return IsUe5 ? Path.Combine(dataFolder, "UE5") : dataFolder;
        }
    }
    internal static class ClientProfiles
    {
        internal static readonly ClientProfile Classic = new ClientProfile("classic",
            "selfhosted/dramevex", "system/l2.exe");
        internal static ClientProfile Active = Classic;
        private static string selectionPath;
        internal static void Select(string id)
        {
            // This binary deliberately has one executable path. Keeping the
            // selector API lets old settings be ignored safely.
            Active = Classic;
        }
        internal static void Initialize(string dataFolder, string applicationFolder)
        {
            // The key is the full path with trailing backslashes trimmed and lowercased, so
            // "C:\Games\L2\" and "c:\games\l2" share one selection file.
            string scope = TalroNo.HashUtil.ComputeSha256(System.Text.Encoding.UTF8.GetBytes(
                Path.GetFullPath(applicationFolder).TrimEnd('\\').ToLowerInvariant()));
            selectionPath = Path.Combine(dataFolder, "clients", scope + ".json");
            string selected = null;
            if (File.Exists(selectionPath))
            {
                // Unreadable or malformed JSON leaves selected null. Select ignores its argument
                // and always activates Classic.
                try { selected = Storage.Json().Deserialize<string>(File.ReadAllText(selectionPath)); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            Select(selected);
        }
        internal static void SaveSelection(ClientProfile profile)
        {
            // selectionPath is only assigned in Initialize, so this must not run before
            // Initialize.
            Storage.WriteAtomic(selectionPath, System.Text.Encoding.UTF8.GetBytes(
                Storage.Json().Serialize(profile.Id)));
        }
    }
}
