using System;
using System.IO;
using System.Text;

namespace TalroNo
{
    /// <summary>
    /// A local diagnostic log in the user's profile, outside the game folder. Writing it never
    /// throws: it is called from error paths that must go on.
    /// </summary>
    internal static class FileLog
    {
        private const long MaximumBytes = 1048576;
        private static readonly object Gate = new object();

        private static string Path
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root)) root = System.IO.Path.GetTempPath();
                return System.IO.Path.Combine(root, "TalroNo", "logs", "TalroNo.log");
            }
        }

        internal static void Write(string area, string text)
        {
            try
            {
                lock (Gate)
                {
                    string path = Path;
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    // One older file is kept, so the log cannot grow without bound.
                    FileInfo info = new FileInfo(path);
                    if (info.Exists && info.Length > MaximumBytes)
                    {
                        string older = path + ".1";
                        if (File.Exists(older)) File.Delete(older);
                        File.Move(path, older);
                    }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + area + "] " + text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
