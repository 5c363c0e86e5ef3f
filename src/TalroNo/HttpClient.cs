using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    /// <summary>Small GET downloads such as the website's Telegram feeds.</summary>
    internal sealed class HttpClient
    {
        // One shared connection pool for every instance; callers bound each fetch with a token.
        private static readonly System.Net.Http.HttpClient Shared = new System.Net.Http.HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        }) { Timeout = TimeSpan.FromSeconds(30) };

        internal async Task<byte[]> FetchBytesAsync(string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await Shared.GetAsync(url, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("HTTP " + (int)response.StatusCode + ": " + url);
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }
    }
}
