using System;
using System.Collections.Generic;
using System.IO;

namespace TalroNo
{
    /// <summary>
    /// The update source built into this updater. Settings and TalroNo.json cannot move it; a
    /// different source needs a new build.
    /// </summary>
    internal static class EmbeddedUpdateSource
    {
        internal const string Url = "https://release-feed.example/updttr/release.json";

        internal static string Repository { get { return Brinevan.ClientProfiles.Classic.Repository; } }
    }

    /// <summary>The self-hosted release feed: one release in the GitHub API's JSON shape.</summary>
    internal static class SelfHostedSource
    {
        /// <summary>True for the embedded feed's address, whatever query it carries.</summary>
        internal static bool IsSourceUrl(string url)
        {
            Uri parsed;
            Uri embedded = new Uri(EmbeddedUpdateSource.Url);
            return Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out parsed) &&
                parsed.Scheme == Uri.UriSchemeHttps &&
                string.Equals(parsed.Host, embedded.Host, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(parsed.AbsolutePath, embedded.AbsolutePath, StringComparison.Ordinal);
        }

        internal static GitHubRelease ParseRelease(string json, string tag)
        {
            GitHubRelease release;
            try { release = JsonStore.Deserialize<GitHubRelease>(json); }
            catch (ArgumentException) { release = null; }
            catch (InvalidOperationException) { release = null; }
            // A feed for another tag is not this release. Assets are looked up by name later, so
            // a nameless or repeated one would break every download.
            if (release == null || release.id <= 0L || release.tag_name != tag) throw Invalid();
            if (release.assets == null) release.assets = new List<GitHubAsset>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (GitHubAsset asset in release.assets)
            {
                if (asset == null || string.IsNullOrEmpty(asset.name) || asset.size < 0L || !names.Add(asset.name)) throw Invalid();
            }
            return release;
        }

        private static InvalidDataException Invalid()
        {
            return new InvalidDataException(Brinevan.Locale.T("Источник обновлений вернул неверное описание release."));
        }
    }
}
