using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        public async Task<GitHubRelease> TryGetReleaseAsync(RepositoryRef repository, string tag, CancellationToken token = default(CancellationToken))
        {
            token.ThrowIfCancellationRequested();
            string cacheKey = repository.FullName + "/" + tag;
            MetadataCache cache;
            lock (MetadataLock)
            {
                if (!Metadata.TryGetValue(cacheKey, out cache))
                    Metadata.Add(cacheKey, cache = new MetadataCache());
            }

            // The per-release gate lets one caller fetch while others for the same release wait
            // and then hit the cache; the dictionary lock is held only for the lookup.
            await cache.Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                DateTimeOffset now = MetadataClock();
                if (cache.Loaded && cache.Expires > now)
                    return CopyRelease(cache.Release);
                // A stored rate limit is rethrown without any request until its RetryAt passes.
                if (cache.Limit != null && cache.Limit.RetryAt > now)
                    throw cache.Limit;

                try
                {
                    GitHubRelease release = await ReadPublicIndexAsync(repository, tag, token).ConfigureAwait(false);
                    bool publicIndex = release != null;
                    if (!publicIndex)
                    {
                        lock (MetadataLock)
                        {
                            // The shared anonymous API limit is checked only after no index was
                            // found, so index reads still happen while the API is limited.
                            if (AnonymousLimit != null && AnonymousRetryAt > MetadataClock())
                                throw AnonymousLimit;
                        }
                        release = await GetReleaseApiAsync(repository, tag, null, token, true).ConfigureAwait(false);
                    }
                    cache.Release = CopyRelease(release);
                    cache.Loaded = true;
                    cache.Limit = null;
                    // Index results expire after 5 minutes, API results after 15.
                    cache.Expires = MetadataClock().AddMinutes(publicIndex ? 5 : 15);
                    return CopyRelease(cache.Release);
                }
                catch (GitHubRateLimitException limit)
                {
                    // Other failures leave the cache untouched, and an expired release is not
                    // served in their place.
                    cache.Limit = limit;
                    throw;
                }
            }
            finally
            {
                cache.Gate.Release();
            }
        }

        private async Task<GitHubRelease> ReadPublicIndexAsync(RepositoryRef repository, string tag, CancellationToken token)
        {
            Exception lastError = null;
            string[] indexNames = new[] { ReleaseIndexName, ReleaseIndexPreviousName };
            for (int i = 0; i < indexNames.Length; i++)
            {
                string indexName = indexNames[i];
                try
                {
                    GitHubRelease release = await ReadPublicIndexAssetAsync(repository, tag, indexName, token).ConfigureAwait(false);
                    if (release != null)
                        return release;
                }
                catch (HttpRequestException error)
                {
                    // Only the first error is kept, and it is thrown only if neither index yields
                    // a release; the API is used only when both return null without error.
                    if (lastError == null)
                        lastError = error;
                }
                catch (InvalidDataException error)
                {
                    if (lastError == null)
                        lastError = error;
                }
                catch (IOException error)
                {
                    if (lastError == null)
                        lastError = error;
                }
            }
            if (lastError != null)
                throw lastError;
            return null;
        }

        private static async Task<string> ReadBodyAsync(HttpResponseMessage response)
        {
            return response.Content != null
                ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                : string.Empty;
        }

        private static async Task CopyExactAsync(Stream input, Stream output, long bytesToCopy, Action<long, long> progress, CancellationToken cancellationToken, bool network)
        {
            byte[] buffer = new byte[1048576];
            long copied = 0;
            while (copied < bytesToCopy)
            {
                // Never asks for more than the bytes left, so the read stops exactly at
                // bytesToCopy; the cast is safe because the value is at most 1 MiB.
                int request = (int)Math.Min(buffer.Length, bytesToCopy - copied);
                int read;
                if (network)
                {
                    read = await ReadNetworkAsync(input, buffer, request, cancellationToken).ConfigureAwait(false);
                    // On network copies an early end becomes an HttpRequestException; other
                    // streams fail below with EndOfStreamException.
                    if (read <= 0)
                        throw new HttpRequestException(Brinevan.Locale.T("Сервер закончил передачу раньше конца запрошенного диапазона."));
                }
                else
                {
                    read = await input.ReadAsync(buffer, 0, request, cancellationToken).ConfigureAwait(false);
                }
                if (read <= 0)
                    throw new EndOfStreamException(Brinevan.Locale.T("Сервер закончил передачу раньше конца запрошенного диапазона."));
                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                copied += read;
                if (progress != null)
                    progress(copied, bytesToCopy);
            }
        }

        private static async Task<int> ReadNetworkAsync(Stream input, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(NetworkReadTimeout);
                // Disposing the stream on timeout is what ends a read that ignores its token; the
                // resulting IOException or ObjectDisposedException is mapped to a timeout below.
                using (timeout.Token.Register(delegate { input.Dispose(); }))
                {
                    try
                    {
                        int read = await input.ReadAsync(buffer, 0, count, timeout.Token).ConfigureAwait(false);
                        // A read that completes after the timer has fired is still treated as a
                        // timeout, and its bytes are discarded.
                        timeout.Token.ThrowIfCancellationRequested();
                        return read;
                    }
                    catch (OperationCanceledException)
                    {
                        // Caller cancellation takes precedence over the timeout message.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new HttpRequestException(Brinevan.Locale.T("Сервер загрузки не ответил вовремя."));
                    }
                    catch (IOException error)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new HttpRequestException(Brinevan.Locale.T(timeout.IsCancellationRequested ? "Сервер загрузки не ответил вовремя." : "Соединение при загрузке прервано."), error);
                    }
                    catch (ObjectDisposedException error)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A disposal not caused by the timer is rethrown unchanged.
                        if (!timeout.IsCancellationRequested)
                            throw;
                        throw new HttpRequestException(Brinevan.Locale.T("Сервер загрузки не ответил вовремя."), error);
                    }
                }
            }
        }
    }
}
