using System.IO;

namespace Brinevan
{
    // A prepared updater EXE, kept as new.exe in its own directory.
    sealed class PreparedUpdater
    {
        internal UpdaterRelease Release;
        internal string Directory;
        /// <summary>
        /// Always new.exe inside Directory, so Directory must be set first.
        /// </summary>
        internal string Candidate { get { return Path.Combine(Directory, "new.exe"); } }
    }
}
