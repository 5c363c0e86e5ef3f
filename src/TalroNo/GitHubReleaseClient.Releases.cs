namespace TalroNo {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Web.Script.Serialization;

  internal sealed partial class GitHubReleaseClient : IDisposable {
    public async Task<GitHubRelease> GetReleaseAsync(RepositoryRef repository, string tag, string token, CancellationToken cancellationToken) {
      // The changing query value keeps caches from serving an older feed.
      string requestUrl = "https://release-feed.example/updttr/release.json?t=" + DateTime.UtcNow.Ticks;
      using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, requestUrl, null, null, null, cancellationToken).ConfigureAwait(false)) {
        // A missing release is reported as null, not as an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        string json = await ReadBodyAsync(response).ConfigureAwait(false);
        EnsureSuccess(response, json);
        return SelfHostedSource.ParseRelease(json, tag);
      }
    }

    public async Task<GitHubRelease> GetReleaseApiAsync(RepositoryRef repository, string tag, string token, CancellationToken cancellationToken, bool publicMetadata = false) {
      string requestUrl = "https://api.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases/tags/" + Escape(tag);
      using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, requestUrl, null, null, token, cancellationToken).ConfigureAwait(false)) {
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        string json = await ReadBodyAsync(response).ConfigureAwait(false);
        // Runs before EnsureSuccess so a rate-limit response is observed before it throws.
        if (publicMetadata) ObserveAnonymousRateLimit(response, json);
        EnsureSuccess(response, json);
        GitHubRelease release = JsonStore.Deserialize<GitHubRelease>(json);
        if (release == null) throw new InvalidDataException(Brinevan.Locale.T("GitHub вернул пустой release."));
        // Callers can enumerate assets without a null check.
        if (release.assets == null) release.assets = new List<GitHubAsset>();
        return release;
      }
    }

    public async Task<GitHubRelease> CreateReleaseAsync(RepositoryRef repository, string tag, string token, CancellationToken cancellationToken) {
      RequireToken(token);
      Dictionary<string, object> payload = new Dictionary<string, object>();
      payload["tag_name"] = tag;
      payload["name"] = "Client updates";
      payload["body"] = "Published by DrameVex Updater";
      payload["draft"] = false;
      payload["prerelease"] = false;
      string body = JsonStore.Serialize(payload);
      string url = "https://api.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases";
      using (HttpResponseMessage response = await SendAsync(HttpMethod.Post, url, new StringContent(body, Encoding.UTF8, "application/json"), null, token, cancellationToken).ConfigureAwait(false)) {
        string json = await ReadBodyAsync(response).ConfigureAwait(false);
        EnsureSuccess(response, json);
        GitHubRelease release = JsonStore.Deserialize<GitHubRelease>(json);
        if (release == null) throw new InvalidDataException(Brinevan.Locale.T("GitHub не вернул созданный release."));
        if (release.assets == null) release.assets = new List<GitHubAsset>();
        return release;
      }
    }

    private async Task<HttpResponseMessage> DownloadRangeAsync(GitHubAsset asset, long offset, long length, CancellationToken token) {
      // Written as offset > size - length rather than offset + length > size so the sum cannot
      // overflow. With size 100, offset 90 and length 10 pass, while length 11 is rejected.
      if (offset < 0 || length <= 0 || length > asset.size || offset > asset.size - length) {
        throw new InvalidDataException(Brinevan.Locale.T("Некорректный диапазон части: ") + asset.name);
      }
      using (CancellationTokenSource attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
        attemptTimeout.CancelAfter(TimeSpan.FromSeconds(30));
        HttpResponseMessage response;
        try {
          response = await SendAsync(HttpMethod.Get, asset.browser_download_url, null, HttpCompletionOption.ResponseHeadersRead, null, attemptTimeout.Token, offset, offset + length - 1).ConfigureAwait(false);
        } catch (OperationCanceledException) {
          // Separates the caller's cancellation, which propagates, from the 30-second per-attempt
          // limit, which becomes a retryable HttpRequestException.
          token.ThrowIfCancellationRequested();
          throw new HttpRequestException(Brinevan.Locale.T("Сервер загрузки не ответил вовремя."));
        }
        if (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable) {
          RetryConditionHeaderValue retryAfter = response.Headers.RetryAfter;
          TimeSpan delay = retryAfter == null ? TimeSpan.Zero : retryAfter.Delta.HasValue ? retryAfter.Delta.Value : retryAfter.Date.HasValue ? retryAfter.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero;
          int statusCode = (int)response.StatusCode;
          response.Dispose();
          // RetryRanged recognises this type and uses its delay.
          throw new BusyDownloadException(statusCode, delay);
        }
        if (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.BadGateway || response.StatusCode == HttpStatusCode.GatewayTimeout) {
          int statusCode = (int)response.StatusCode;
          response.Dispose();
          throw new HttpRequestException("GitHub download: HTTP " + statusCode);
        }
        ContentRangeHeaderValue contentRange = response.Content.Headers.ContentRange;
        // Only a 206 whose Content-Range matches exactly is accepted. For offset 0 and length 10
        // that is bytes 0-9 of asset.size, and a 200 full-file body is refused.
        if (response.StatusCode != HttpStatusCode.PartialContent || contentRange == null || contentRange.From != offset || contentRange.To != offset + length - 1 || contentRange.Length != asset.size || (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != length)) {
          int statusCode = (int)response.StatusCode;
          response.Dispose();
          throw new InvalidDataException(Brinevan.Locale.T("Сервер обновлений вернул неверный диапазон для ") + asset.name + " (HTTP " + statusCode + ").");
        }
        // The body is still unread because only headers were awaited. The caller owns the response
        // and must dispose it.
        return response;
      }
    }
    private async Task<T> RetryRanged<T>(Func<Task<T>> action, CancellationToken token) {
      for (int attempt = 0; ; attempt++) {
        TimeSpan delay;
        try {
          return await action().ConfigureAwait(false);
        } catch (HttpRequestException error) {
          token.ThrowIfCancellationRequested();
          Transfers.Congested();
          BusyDownloadException busy = error as BusyDownloadException;
          // Backoff is 1s after the first failure and 2s after the second. A larger Retry-After
          // wins, and a negative one from a past date loses to the backoff.
          delay = TimeSpan.FromSeconds(Math.Max(1 << attempt, busy == null ? 0 : busy.Delay.TotalSeconds));
          // The third failure is rethrown, so a range gets at most three tries. A server wait
          // above 30 seconds also ends retrying at once.
          if (attempt >= 2 || delay.TotalSeconds > 30) throw;
        }
        await Task.Delay(delay, token).ConfigureAwait(false);
      }
    }
  }
}
