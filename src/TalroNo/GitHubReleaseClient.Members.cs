using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        // The release index lives beside the files as ordinary release assets. The previous copy
        // is the rollback target, and pending names carry a fresh Guid after the prefix.
        internal const string ReleaseIndexName = "release-index.json";
        internal const string ReleaseIndexPreviousName = "release-index.previous.json";
        internal const string ReleaseIndexPendingPrefix = "release-index.pending-";
        internal const long MaximumIndexBytes = 4194304L;

        /// <summary>
        /// The time the metadata cache and the rate-limit windows are measured against; checks
        /// move it to step over lifetimes without waiting.
        /// </summary>
        internal static Func<DateTimeOffset> MetadataClock = () => DateTimeOffset.UtcNow;

        // GitHub counts anonymous API calls per address, so one limit covers every client and
        // every release in this process. Both are written under MetadataLock.
        private static DateTimeOffset AnonymousRetryAt;
        private static GitHubRateLimitException AnonymousLimit;

        // TalroNo.HttpClient shadows the framework type inside this namespace.
        private readonly System.Net.Http.HttpClient _http;

        public GitHubReleaseClient() : this(new HttpClientHandler(), true)
        {
            // The framework allows two connections per host unless told otherwise, which would
            // queue the parallel range downloads that Transfers admits.
            if (ServicePointManager.DefaultConnectionLimit < 32) ServicePointManager.DefaultConnectionLimit = 32;
        }

        public GitHubReleaseClient(HttpMessageHandler handler, bool disposeHandler)
        {
            // Range reads and network reads keep their own 30-second limits; this outer bound only
            // has to let a large upload finish.
            _http = new System.Net.Http.HttpClient(handler, disposeHandler) { Timeout = TimeSpan.FromMinutes(30) };
        }

        /// <summary>The real connection for null; a check's own handler is left to the check.</summary>
        internal static GitHubReleaseClient Create(HttpMessageHandler handler)
        {
            return handler == null ? new GitHubReleaseClient() : new GitHubReleaseClient(handler, false);
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        public Task DownloadAssetToFileAsync(GitHubAsset asset, string token, string destination, CancellationToken cancellationToken)
        {
            return DownloadAssetAsync(asset, token, destination, null, cancellationToken);
        }

        /// <summary>A range response with its body unread; 429, 503 and transport failures are tried three times.</summary>
        private Task<HttpResponseMessage> OpenRangeAsync(GitHubAsset asset, long offset, long length, CancellationToken token)
        {
            return RetryRanged(() => DownloadRangeAsync(asset, offset, length, token), token);
        }

        private static void EnsureSuccess(HttpResponseMessage response, string body)
        {
            if (response.IsSuccessStatusCode) return;
            // The server's own message usually says what was wrong (bad token, missing release),
            // so a bounded part of it goes into the error.
            string detail = (body ?? "").Trim();
            if (detail.Length > 500) detail = detail.Substring(0, 500) + "...";
            throw new HttpRequestException(Brinevan.Locale.T("GitHub вернул ошибку HTTP ") + (int)response.StatusCode +
                (detail.Length > 0 ? ": " + detail : "."));
        }

        private static string Escape(string segment)
        {
            return Uri.EscapeDataString(segment);
        }

        private static void RequireToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException(Brinevan.Locale.T("Для публикации на GitHub нужен token."));
        }

        private static InvalidDataException InvalidIndex()
        {
            return new InvalidDataException(Brinevan.Locale.T("Индекс GitHub release повреждён или не совпадает с release."));
        }

        /// <summary>The public download address of a release asset, which needs no API call.</summary>
        private static string AssetUrl(RepositoryRef repository, string tag, string name)
        {
            return "https://github.com/" + Escape(repository.Owner) + "/" + Escape(repository.Name) +
                "/releases/download/" + Escape(tag) + "/" + Escape(name);
        }

        private static bool IsReleaseIndexAsset(string name)
        {
            return name == ReleaseIndexName || name == ReleaseIndexPreviousName ||
                (name != null && name.StartsWith(ReleaseIndexPendingPrefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// A deep copy, so a caller that edits the asset list cannot change the cached release.
        /// A missing release stays null.
        /// </summary>
        private static GitHubRelease CopyRelease(GitHubRelease release)
        {
            if (release == null) return null;
            return new GitHubRelease
            {
                id = release.id,
                tag_name = release.tag_name,
                assets = (release.assets ?? new List<GitHubAsset>()).Select(asset => asset == null ? null : new GitHubAsset
                {
                    id = asset.id,
                    name = asset.name,
                    size = asset.size,
                    browser_download_url = asset.browser_download_url
                }).ToList()
            };
        }

        /// <summary>
        /// True when a name lookup failed anywhere in the chain: the framework wraps the
        /// WebException or SocketException one or more levels down.
        /// </summary>
        private static bool IsNameResolutionFailure(HttpRequestException error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                WebException web = current as WebException;
                if (web != null && (web.Status == WebExceptionStatus.NameResolutionFailure ||
                    web.Status == WebExceptionStatus.ProxyNameResolutionFailure))
                    return true;
                SocketException socket = current as SocketException;
                if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound ||
                    socket.SocketErrorCode == SocketError.TryAgain))
                    return true;
            }
            return false;
        }
    }
}
