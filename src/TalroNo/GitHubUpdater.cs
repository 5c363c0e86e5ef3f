using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    /// <summary>Whether the coming update needs the build's update password, and for which version.</summary>
    internal sealed class UpdatePasswordChallenge
    {
        public bool RequiresPassword;
        public string Version;
    }

    /// <summary>
    /// The window's client update from the embedded source: the password gate first, then
    /// UpdateService's resumable download, verification and install.
    /// </summary>
    internal sealed class GitHubUpdater
    {
        readonly UpdateService service;

        public GitHubUpdater(Action<GitHubUpdateProgress> progress, Func<GitHubReleaseClient> clients = null)
        {
            service = new UpdateService(progress);
            if (clients != null) service.Clients = clients;
        }

        /// <summary>
        /// A client built with an update password (its gate in the build metadata folder) asks for
        /// it before anything is installed; an update with nothing to install asks for nothing.
        /// </summary>
        internal async Task<UpdatePasswordChallenge> GetPasswordChallengeAsync(UpdaterConfig config, bool fullCheck, CancellationToken token)
        {
            UpdatePasswordGate gate = UpdatePasswordVerifier.ReadBuildGate(AppPaths.RootDirectory);
            if (!UpdatePasswordVerifier.HasGate(gate)) return new UpdatePasswordChallenge();
            using (GitHubReleaseClient client = service.Clients())
            {
                ReleaseSnapshot snapshot = await service.ReadReleaseAsync(client, config, token).ConfigureAwait(false);
                bool pending = fullCheck || service.HasPendingChanges(snapshot.Manifest, token);
                return new UpdatePasswordChallenge { RequiresPassword = pending, Version = snapshot.Manifest.Version };
            }
        }

        internal async Task UpdateAsync(UpdaterConfig config, CancellationToken token, bool fullCheck, string password)
        {
            UpdatePasswordGate gate = UpdatePasswordVerifier.ReadBuildGate(AppPaths.RootDirectory);
            using (GitHubReleaseClient client = service.Clients())
            {
                ReleaseSnapshot snapshot = await service.ReadReleaseAsync(client, config, token).ConfigureAwait(false);
                await service.InstallAsync(client, snapshot, fullCheck, token, count =>
                {
                    // Checked before the first byte is downloaded or any file changes.
                    if (count > 0 && !UpdatePasswordVerifier.Verify(gate, password))
                        throw new UnauthorizedAccessException(Brinevan.Locale.T("Неверный пароль обновления."));
                }).ConfigureAwait(false);
            }
        }
    }
}
