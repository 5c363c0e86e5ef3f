using System;
using System.Collections.Generic;
using System.IO;

namespace TalroNo
{
    /// <summary>
    /// A release as the GitHub API and the release index describe it. The lower-case names are
    /// the JSON field names, so JavaScriptSerializer maps them without attributes.
    /// </summary>
    public sealed class GitHubRelease
    {
        public long id;
        public string tag_name;
        public List<GitHubAsset> assets = new List<GitHubAsset>();
    }

    public sealed class GitHubAsset
    {
        public long id;
        public string name;
        public long size;
        public string browser_download_url;
    }

    /// <summary>
    /// The release listing published as a release asset, so readers can skip the rate-limited
    /// API. Schema 1 is the only layout.
    /// </summary>
    public sealed class PublicReleaseIndex
    {
        public int Schema;
        public string Repository;
        public GitHubRelease Release;
    }

    /// <summary>An "owner/name" repository.</summary>
    internal sealed class RepositoryRef
    {
        internal readonly string Owner;
        internal readonly string Name;

        private RepositoryRef(string owner, string name)
        {
            Owner = owner;
            Name = name;
        }

        internal string FullName { get { return Owner + "/" + Name; } }

        internal static RepositoryRef Parse(string value)
        {
            string[] parts = (value ?? "").Trim().Split('/');
            // Exactly two segments of the characters GitHub allows in owner and repository names;
            // "." and ".." are refused so a segment can never walk the API path.
            if (parts.Length != 2 || !ValidSegment(parts[0]) || !ValidSegment(parts[1]))
                throw new InvalidDataException(Brinevan.Locale.T("Укажите GitHub repository в формате owner/name."));
            return new RepositoryRef(parts[0], parts[1]);
        }

        private static bool ValidSegment(string segment)
        {
            if (segment.Length == 0 || segment.Length > 100 || segment == "." || segment == "..") return false;
            foreach (char c in segment)
            {
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_' || c == '.'))
                    return false;
            }
            return true;
        }
    }
}
