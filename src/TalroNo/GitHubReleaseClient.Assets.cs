 using System;
 using System.IO;
 using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        /// <summary>
        /// Buffers the whole asset in memory, so this suits only small files.
        /// </summary>
        internal async Task<byte[]> DownloadAssetBytesAsync(GitHubAsset asset, string token, CancellationToken cancellationToken)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidDataException(Brinevan.Locale.T("У release asset отсутствует ссылка на скачивание."));
            }
            using (var response = await SendAsync(HttpMethod.Get, asset.browser_download_url, null, null, token, cancellationToken).ConfigureAwait(false))
            {
                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // The body is read before the status check so a failure can quote it. Only the
                // first 4096 bytes are decoded, which keeps a large binary body out of the
                // message.
                EnsureSuccess(response, Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 4096)));
                return bytes;
            }
        }

        public async Task DownloadAssetAsync(GitHubAsset asset, string token, string destination, Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidDataException(Brinevan.Locale.T("У release asset отсутствует ссылка на скачивание."));
            }

            var parent = Path.GetDirectoryName(destination);
            // A bare file name has no directory part, so nothing is created then.
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            const int BufferSize = 1048576;
            // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
            // memory.
            using (var response = await SendAsync(HttpMethod.Get, asset.browser_download_url, null, HttpCompletionOption.ResponseHeadersRead, token, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await ReadBodyAsync(response).ConfigureAwait(false);
                    EnsureSuccess(response, errorBody);
                }
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
                {
                    // Without a Content-Length header, the asset's listed size is reported as the
                    // total.
                    var length = response.Content.Headers.ContentLength ?? asset.size;
                    if (progress != null)
                    {
                        progress(0, length);
                    }
                    await CopyToAsync(stream, file, length, progress, cancellationToken).ConfigureAwait(false);
                }
            }
            var actual = new FileInfo(destination).Length;
            // A listed size of zero or less skips the check, so an unknown size is never treated
            // as a mismatch.
            if (asset.size > 0 && actual != asset.size)
            {
                throw new InvalidDataException(Brinevan.Locale.T("GitHub asset скачан не полностью: ") + asset.name + Brinevan.Locale.T(". Ожидалось ") + asset.size + Brinevan.Locale.T(", получено ") + actual + ".");
            }
        }

        public async Task DownloadAssetRangeAsync(GitHubAsset asset, string token, long offset, long length, string destination, Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidDataException(Brinevan.Locale.T("У release asset отсутствует ссылка на скачивание."));
            }
            // The last test keeps offset + length from overflowing a long, so end and the bounds
            // check below stay valid.
            if (offset < 0 || length <= 0 || offset > long.MaxValue - length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (asset.size > 0 && offset + length > asset.size)
            {
                throw new InvalidDataException(Brinevan.Locale.T("Диапазон выходит за границы asset ") + asset.name + ".");
            }

            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            // The end is inclusive. For example, offset 100 and length 50 request bytes 100–149.
            var end = offset + length - 1;
            const int BufferSize = 1048576;
            using (var response = await SendAsync(HttpMethod.Get, asset.browser_download_url, null, HttpCompletionOption.ResponseHeadersRead, token, cancellationToken, offset, end).ConfigureAwait(false))
            {
                // Any status other than 206 aborts, including a 200 carrying the whole file, so a
                // server that ignores the Range header cannot make this pull the full package.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new InvalidDataException(Brinevan.Locale.T("GitHub не вернул частичный ответ для ") + asset.name + ": HTTP " + (int)response.StatusCode + Brinevan.Locale.T(". Обновление остановлено, чтобы не скачивать весь пакет."));
                }
                var contentRange = response.Content.Headers.ContentRange;
                // The Content-Range bounds must equal the requested offset and end exactly. A
                // shifted or truncated range is rejected before any bytes reach the file.
                if (contentRange == null || !contentRange.From.HasValue || !contentRange.To.HasValue || contentRange.From.Value != offset || contentRange.To.Value != end)
                {
                    throw new InvalidDataException(Brinevan.Locale.T("Сервер обновлений вернул неверный диапазон для ") + asset.name + ".");
                }
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
                {
                    if (progress != null)
                    {
                        progress(0, length);
                    }
                    await CopyExactAsync(stream, file, length, progress, cancellationToken, false).ConfigureAwait(false);
                }
            }

            var actual = new FileInfo(destination).Length;
            // Checked on disk after the streams are closed, so the written file holds exactly the
            // requested number of bytes.
            if (actual != length)
            {
                throw new InvalidDataException(Brinevan.Locale.T("Часть ") + asset.name + Brinevan.Locale.T(" скачана не полностью. Ожидалось ") + length + Brinevan.Locale.T(", получено ") + actual + ".");
            }
        }

        public async Task<GitHubAsset> UploadAssetAsync(RepositoryRef repository, GitHubRelease release, string assetName, string filePath, string token, CancellationToken cancellationToken)
        {
            RequireToken(token);
            // Owner, name and asset name are escaped so that special characters cannot alter the
            // path or the query.
            var uploadUri = "https://uploads.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases/" + release.id + "/assets?name=" + Uri.EscapeDataString(assetName);
            const int BufferSize = 1048576;
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (var content = new StreamContent(file, BufferSize))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // FileShare.Read stops other writers while the file is open, so the length sent
                // here matches the bytes streamed.
                content.Headers.ContentLength = file.Length;
                using (var response = await SendAsync(HttpMethod.Post, uploadUri, content, null, token, cancellationToken).ConfigureAwait(false))
                {
                    var body = await ReadBodyAsync(response).ConfigureAwait(false);
                    EnsureSuccess(response, body);
                    var result = JsonStore.Deserialize<GitHubAsset>(body);
                    if (result == null)
                    {
                        throw new InvalidDataException(Brinevan.Locale.T("GitHub не вернул загруженный asset ") + assetName + ".");
                    }
                    return result;
                }
            }
        }
    }
}
