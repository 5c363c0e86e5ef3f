using System;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    sealed partial class GitHubReleaseClient : IDisposable
    {
        public async Task<GitHubAsset> UploadBytesAsync(
            RepositoryRef repository,
            GitHubRelease release,
            string assetName,
            byte[] bytes,
            string token,
            CancellationToken cancellationToken)
        {
            RequireToken(token);

            // The asset name goes into the query string and is percent-escaped there. The owner
            // and repository name are escaped as path segments.
            string url =
                "https://uploads.github.com/repos/" +
                Escape(repository.Owner) +
                "/" +
                Escape(repository.Name) +
                "/releases/" +
                release.id +
                "/assets?name=" +
                Uri.EscapeDataString(assetName);

            using (ByteArrayContent content = new ByteArrayContent(bytes))
            {
                content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/json");

                using (HttpResponseMessage response =
                    await SendAsync(
                        HttpMethod.Post,
                        url,
                        content,
                        null,
                        token,
                        cancellationToken).ConfigureAwait(false))
                {
                    string body =
                        await ReadBodyAsync(response).ConfigureAwait(false);

                    // The body is read before the status check so the error can include the
                    // server's message.
                    EnsureSuccess(response, body);

                    GitHubAsset asset =
                        JsonStore.Deserialize<GitHubAsset>(body);

                    // A successful status with a body that parses to null is still treated as a
                    // failed upload.
                    if (asset == null)
                    {
                        throw new InvalidDataException(
                            Brinevan.Locale.T("GitHub не вернул загруженный asset ")
                            + assetName
                            + ".");
                    }

                    return asset;
                }
            }
        }

        public async Task<GitHubAsset> RenameAssetAsync(
            RepositoryRef repository,
            long assetId,
            string name,
            string token,
            CancellationToken cancellationToken)
        {
            RequireToken(token);

            string url =
                "https://api.github.com/repos/" +
                Escape(repository.Owner) +
                "/" +
                Escape(repository.Name) +
                "/releases/assets/" +
                assetId;

            string payload =
                JsonStore.Serialize(new { name = name });

            using (HttpContent content = new StringContent(
                payload,
                Encoding.UTF8,
                "application/json"))
            using (
                HttpResponseMessage response =
                    await SendAsync(
                        new HttpMethod("PATCH"),
                        url,
                        content,
                        null,
                        token,
                        cancellationToken).ConfigureAwait(false))
            {
                string body = await ReadBodyAsync(response)
                    .ConfigureAwait(false);

                EnsureSuccess(response, body);

                GitHubAsset updated =
                    JsonStore.Deserialize<GitHubAsset>(body);

                // The reply must name the same asset with the requested name. Otherwise it is
                // treated as an invalid result rather than returned.
                if (updated == null ||
                    updated.id != assetId ||
                    updated.name != name)
                {
                    throw InvalidIndex();
                }

                return updated;
            }
        }

        public async Task DeleteAssetAsync(
            RepositoryRef repository,
            long assetId,
            string token,
            CancellationToken cancellationToken)
        {
            RequireToken(token);

            string url =
                "https://api.github.com/repos/" +
                Escape(repository.Owner) +
                "/" +
                Escape(repository.Name) +
                "/releases/assets/" +
                assetId;

            using (
                HttpResponseMessage response =
                    await SendAsync(
                        HttpMethod.Delete,
                        url,
                        null,
                        null,
                        token,
                        cancellationToken).ConfigureAwait(false))
            {
                // A missing asset counts as already deleted, so a repeated delete succeeds. Any
                // other status is checked normally.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return;
                }

                string body = await ReadBodyAsync(response)
                    .ConfigureAwait(false);

                EnsureSuccess(response, body);
            }
        }

        async Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string url,
            HttpContent content,
            HttpCompletionOption? completionOption,
            string token,
            CancellationToken cancellationToken,
            long? rangeFrom = null,
            long? rangeTo = null)
        {
            // At most three attempts (0, 1, 2), with pauses of 1 << attempt seconds between them:
            // 1 s, then 2 s. A failure on attempt 2 is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await
                        SendOnceAsync(
                            method,
                            url,
                            content,
                            completionOption,
                            token,
                            cancellationToken,
                            rangeFrom,
                            rangeTo)
                        .ConfigureAwait(false);
                }
                catch (HttpRequestException exception)
                {
                    // Only plain GETs are retried, and only for name-resolution failures. Requests
                    // with content, and ranged reads that a caller resumes at an offset, go back
                    // to the caller on the first error.
                    if (method != HttpMethod.Get ||
                        rangeFrom != null ||
                        attempt >= 2 ||
                        !IsNameResolutionFailure(exception))
                    {
                        throw;
                    }

                    // Checked before the pause so a cancelled token stops the loop rather than
                    // starting another wait.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                await Task.Delay(
                    TimeSpan.FromSeconds(1 << attempt),
                    cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        async Task<HttpResponseMessage> SendOnceAsync(
            HttpMethod method,
            string url,
            HttpContent content,
            HttpCompletionOption? completionOption,
            string token,
            CancellationToken cancellationToken,
            long? rangeFrom,
            long? rangeTo)
        {
            // Disposing the request also disposes its Content, so a request that carries content
            // cannot be sent a second time.
            using (HttpRequestMessage request =
                new HttpRequestMessage(method, url))
            {
                request.Headers.UserAgent.ParseAdd(
                    "TalroNo/1.0");

                request.Headers.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(
                        "application/vnd.github+json"));

                request.Headers.Add(
                    "X-GitHub-Api-Version",
                    "2022-11-28");

                if (rangeFrom != null)
                {
                    request.Headers.Range =
                        new RangeHeaderValue(rangeFrom, rangeTo);
                }

                Uri requestUri = new Uri(url);

                // Any scheme other than HTTPS is refused before anything is sent, so the token
                // never goes out unencrypted.
                if (requestUri.Scheme !=
                    Uri.UriSchemeHttps)
                {
                    throw new InvalidDataException(
                        "GitHub download must use HTTPS.");
                }

                // The token is attached only for the two API hosts. Any other HTTPS host, such as
                // a download location, gets the request without the Authorization header.
                if (!string.IsNullOrWhiteSpace(token) &&
                    (requestUri.Host == "api.github.com" ||
                    requestUri.Host == "uploads.github.com"))
                {
                    request.Headers.Authorization =
                        new AuthenticationHeaderValue(
                            "Bearer",
                            token.Trim());
                }

                request.Content = content;

                // With no option given, HttpClient's default applies and the whole body is
                // buffered before returning.
                if (completionOption != null)
                {
                    return await _http.SendAsync(
                        request,
                        completionOption.Value,
                        cancellationToken)
                        .ConfigureAwait(false);
                }

                return await _http.SendAsync(
                    request,
                    cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// progress gets the running byte count and totalBytes unchanged. If totalBytes is wrong or
        /// zero, the two values do not line up.
        /// </summary>
        static async Task CopyToAsync(
            Stream input,
            Stream output,
            long totalBytes,
            Action<long, long> progress,
            CancellationToken cancellationToken)
        {
            // One 1 MiB buffer is reused for every read. A 3.5 MiB stream takes four reads and
            // four progress calls.
            byte[] buffer =
                new byte[1024 * 1024];

            long total = 0;

            while (true)
            {
                int read =
                    await ReadNetworkAsync(
                        input,
                        buffer,
                        buffer.Length,
                        cancellationToken)
                        .ConfigureAwait(false);

                // A read of zero or less means end of stream. The output is not flushed or closed
                // here; that is the caller's job.
                if (read <= 0)
                {
                    break;
                }

                await output.WriteAsync(
                    buffer,
                    0,
                    read,
                    cancellationToken)
                    .ConfigureAwait(false);

                total += read;

                if (progress != null)
                {
                    progress(total, totalBytes);
                }
            }
        }
    }
}
