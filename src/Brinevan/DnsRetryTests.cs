/*
 * Drives GitHubReleaseClient through a stub HttpMessageHandler that records every request it
 * receives and fails or answers on cue, then checks retry behavior by counting those recorded
 * requests. Each scenario builds its own handler and client, calls the client synchronously
 * through GetAwaiter().GetResult() and passes one condition with its description to the caller's
 * assert callback. The cases cover recovery after two DNS failures, giving up after three,
 * cancellation during the wait between attempts, non-DNS transport and HTTP failures that are not
 * retried, writes that are never replayed, and range reads that keep a three-attempt limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TalroNo;

namespace Brinevan
{
    /// <summary>Deterministic DNS fault tests that run against the launcher assembly.</summary>
    internal static class DnsRetryTests
    {
        /// <summary>
        /// Runs the scenarios in order; assert receives each condition with its message and decides
        /// what a false result does, so an assert that throws stops the remaining cases.
        /// </summary>
        internal static void Run(Action<bool, string> assert)
        {
            RepositoryRef repository = RepositoryRef.Parse("fixture/updater");
            // attempt is the request count after recording, so calls 1 and 2 fail with the two
            // different DNS statuses and call 3 returns the release whose id is 7.
            using (Handler ready = new Handler(delegate(HttpRequestMessage request, int attempt)
            {
                if (attempt <= 2)
                    throw DnsFailure(attempt == 1
                        ? WebExceptionStatus.NameResolutionFailure
                        : WebExceptionStatus.ProxyNameResolutionFailure);
                return Release();
            }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(ready, false))
            {
                GitHubRelease release = client.GetReleaseAsync(repository, "latest",
                    null, CancellationToken.None).GetAwaiter().GetResult();
                // Three distinct request objects show each retry builds a fresh HttpRequestMessage
                // instead of resending the first one, and every one of them must be a GET.
                assert(release.id == 7L && ready.Requests.Count == 3 &&
                    ready.Requests.Distinct().Count() == 3 &&
                    ready.Requests.All(request => request.Method == HttpMethod.Get),
                    "metadata DNS failures retry twice with a fresh GET request and recover without restarting the update");
            }

            // One exception instance is thrown on every attempt, so the ReferenceEquals check
            // below shows the client rethrows that transport error itself rather than a wrapper.
            HttpRequestException dns = DnsFailure(WebExceptionStatus.NameResolutionFailure);
            using (Handler persistent = new Handler(delegate { throw dns; }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(persistent, false))
            {
                Exception failure = null;
                try
                {
                    client.GetReleaseAsync(repository, "latest", null,
                        CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (HttpRequestException error) { failure = error; }
                assert(object.ReferenceEquals(failure, dns) &&
                    persistent.Requests.Count == 3,
                    "persistent metadata DNS failure stops after three attempts and preserves the transport error");
            }

            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            using (Handler cancelled = new Handler(delegate
            {
                throw DnsFailure(WebExceptionStatus.NameResolutionFailure);
            }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(cancelled, false))
            {
                // The call starts before the timer is armed and the handler fails at once, so the
                // first request is recorded and the 50 ms cancellation is expected to land while
                // the client waits before its second attempt.
                Task<GitHubRelease> pending = client.GetReleaseAsync(repository,
                    "latest", null, cancellation.Token);
                cancellation.CancelAfter(50);
                bool cancelledDuringDelay = false;
                try { pending.GetAwaiter().GetResult(); }
                catch (OperationCanceledException error)
                {
                    // The exception must carry this token, which separates cancellation of the
                    // retry wait from any other OperationCanceledException.
                    cancelledDuringDelay = error.CancellationToken == cancellation.Token;
                }
                assert(cancelledDuringDelay && cancelled.Requests.Count == 1,
                    "cancellation interrupts the DNS retry delay and prevents another GET");
            }

            // ConnectFailure sits directly under the HttpRequestException, unlike the nested chain
            // DnsFailure builds, and is expected to surface after a single request.
            HttpRequestException connection = new HttpRequestException(
                "fixture connection failure", new WebException("fixture",
                    WebExceptionStatus.ConnectFailure));
            using (Handler connectionFailure = new Handler(delegate { throw connection; }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(
                connectionFailure, false))
            {
                Exception failure = null;
                try
                {
                    client.GetReleaseAsync(repository, "latest", null,
                        CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (HttpRequestException error) { failure = error; }
                assert(object.ReferenceEquals(failure, connection) &&
                    connectionFailure.Requests.Count == 1,
                    "metadata transport failures other than DNS are not retried");
            }

            using (Handler httpFailure = new Handler(delegate
            {
                // A 503 reaches the client as a normal response with no exception from the
                // handler; the test expects HttpRequestException after exactly one request.
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                    { Content = new StringContent("fixture unavailable") };
            }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(httpFailure, false))
            {
                bool httpError = false;
                try { client.GetReleaseAsync(repository, "latest", null,
                        CancellationToken.None).GetAwaiter().GetResult(); }
                catch (HttpRequestException) { httpError = true; }
                assert(httpError && httpFailure.Requests.Count == 1,
                    "metadata HTTP statuses are not retried by DNS recovery");
            }

            using (Handler writes = new Handler(delegate
            {
                throw DnsFailure(WebExceptionStatus.NameResolutionFailure);
            }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(writes, false))
            {
                bool failed = false;
                // The same DNS failure that reads retry is used here; exactly one POST shows
                // release creation is never replayed.
                try { client.CreateReleaseAsync(repository, "latest", "fixture-token",
                        CancellationToken.None).GetAwaiter().GetResult(); }
                catch (HttpRequestException) { failed = true; }
                assert(failed && writes.Requests.Count == 1 &&
                    writes.Requests[0].Method == HttpMethod.Post,
                    "DNS failures do not replay release creation writes");
                // Clearing the list resets the count, and with it the handler's attempt number,
                // before the delete check.
                writes.Requests.Clear();
                failed = false;
                try { client.DeleteAssetAsync(repository, 7L, "fixture-token",
                        CancellationToken.None).GetAwaiter().GetResult(); }
                catch (HttpRequestException) { failed = true; }
                assert(failed && writes.Requests.Count == 1 &&
                    writes.Requests[0].Method == HttpMethod.Delete,
                    "DNS failures do not replay asset deletion writes");
            }

            using (Handler range = new Handler(delegate
            {
                throw DnsFailure(WebExceptionStatus.NameResolutionFailure);
            }))
            using (GitHubReleaseClient client = new GitHubReleaseClient(range, false))
            {
                // The asset URL uses the reserved .invalid domain; no lookup happens because the
                // handler answers every request itself.
                GitHubAsset asset = new GitHubAsset { name = "fixture.bin", size = 4,
                    browser_download_url = "https://fixture.invalid/fixture.bin" };
                bool exhausted = false;
                try
                {
                    client.ReadRangeAsync(asset, 0, 4, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (HttpRequestException) { exhausted = true; }
                // Exactly three requests, each with a Range header, show DNS retries are not
                // stacked on top of the range read's own attempts, which would allow 3 × 3 = 9.
                assert(exhausted && range.Requests.Count == 3 &&
                    range.Requests.All(request => request.Headers.Range != null),
                    "range DNS failures retain the existing three attempts without multiplying DNS retries");
            }
        }

        /// <summary>
        /// Puts the WebException two levels below the HttpRequestException, so the retrying cases
        /// pass only if the client looks deeper into the inner-exception chain than the first
        /// level.
        /// </summary>
        private static HttpRequestException DnsFailure(WebExceptionStatus status)
        {
            return new HttpRequestException("fixture DNS failure", new Exception(
                "fixture nested transport", new WebException("fixture", status)));
        }

        private static HttpResponseMessage Release()
        {
            // The id 7 and tag "latest" in this JSON are what the first scenario's assertion
            // checks.
            return new HttpResponseMessage(HttpStatusCode.OK)
                { Content = new StringContent("{\"id\":7,\"tag_name\":\"latest\",\"assets\":[]}") };
        }

        /// <summary>
        /// Test double that records each request in arrival order and delegates the reply to send,
        /// passing the 1-based attempt number.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, int, HttpResponseMessage> send;
            internal readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();

            internal Handler(Func<HttpRequestMessage, int, HttpResponseMessage> send)
            {
                this.send = send;
            }

            protected override Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request, CancellationToken token)
            {
                // Checking the token before recording means a request sent after cancellation
                // never counts toward Requests.
                token.ThrowIfCancellationRequested();
                Requests.Add(request);
                // An exception thrown by send leaves SendAsync directly rather than as a faulted
                // task; the request is already recorded by then, so failed attempts are counted
                // too.
                return Task.FromResult(send(request, Requests.Count));
            }
        }
    }
}
