using System;
using System.IO;
using System.Linq;

namespace Brinevan
{
    internal static class VoiceUiStateCleanupTests
    {
        internal static void Run(string folder, Action<bool, string> assert)
        {
            string client = Path.Combine(folder, "voice-cleanup");
            string[] removed = { "system/l2voice_ui.ini", "system/l2voice_user.ini", "system/l2voice_ui_12.ini", "system/voice/L2VOICE_UI_3.ini" };
            string[] kept = { "system/l2voice_ui_x.ini", "system/l2voice_ui_.ini", "system/l2voice.ini", "system/options.ini", "UE5/system/l2voice_ui.ini" };
            foreach (var name in removed.Concat(kept))
            {
                var path = Path.Combine(client, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, "state");
            }
            var count = VoiceUiStateCleanup.Run(client, null);
            assert(count == removed.Length && removed.All(n => !File.Exists(Path.Combine(client, n))), "personal voice UI state is removed at any depth");
            assert(kept.All(n => File.Exists(Path.Combine(client, n))), "other files and the UE5 client are left alone");
        }
    }
}
