/*
 * Answers the support client's HTTP requests in process and records each one. GETs return the
 * stored history for the ticket asked for. POSTs return a fixed ticket receipt, answer 503, or are
 * held until released. Fixture plugs itself into an HttpClient and a SupportChatClient. Tests call
 * Client, set the public switches between calls, and inspect Requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan
{
    /// <summary>A fake of the site's support API, answering in process; WPF-free.</summary>
    internal static class SupportChatTests
    {
        /// <summary>
        /// ContentType and Body stay empty strings, not null, when a request has no content.
        /// </summary>
        internal sealed class RequestRecord
        {
            internal string Method, ContentType, Body;
            internal Uri Uri;
        }

        /// <summary>A history entry as the server sends it.</summary>
        internal static Dictionary<string, object> Message(string id, string author, string text)
        {
            // Author "user" marks the player's own message. Other authors are replies.
            return new Dictionary<string, object> { { "id", id }, { "author", author }, { "text", text } };
        }

        internal sealed class Fixture : HttpMessageHandler
        {
            internal readonly List<RequestRecord> Requests = new List<RequestRecord>();
            internal readonly List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>();
            internal readonly HttpClient Http;
            internal readonly SupportChatClient Client;
            /// <summary>Whether a send answers with a newly opened ticket.</summary>
            internal bool SendCreated = true;
            /// <summary>The next POST is held until ReleaseDelayedSend or its cancellation.</summary>
            internal bool DelayNextSend;
            internal TaskCompletionSource<bool> DelayedSend;
            /// <summary>POSTs answer 503.</summary>
            internal bool FailSend;

            internal Fixture()
            {
                // The handler itself backs the HttpClient, so Client's requests never leave the
                // process.
                Http = new HttpClient(this);
                Client = new SupportChatClient(Http);
            }

            /// <summary>
            /// Only usable after a held POST has started, since DelayedSend is assigned then.
            /// </summary>
            internal void ReleaseDelayedSend() { DelayedSend.TrySetResult(true); }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                var record = new RequestRecord { Method = request.Method.Method, Uri = request.RequestUri, ContentType = "", Body = "" };
                if (request.Content != null)
                {
                    // The header string keeps parameters such as charset or boundary, which is why
                    // checks use StartsWith.
                    record.ContentType = request.Content.Headers.ContentType.ToString();
                    record.Body = await request.Content.ReadAsStringAsync();
                }
                Requests.Add(record);
                if (record.Method == "GET")
                {
                    // The history of the ticket asked for.
                    string ticket = record.Uri.Query.TrimStart('?').Split('&').Where(part => part.StartsWith("ticketId=")).Select(part => Uri.UnescapeDataString(part.Substring(9))).FirstOrDefault();
                    return Answer(HttpStatusCode.OK, new { ticketId = ticket ?? "", messages = Messages });
                }
                // Checked before the delay, so a failing POST is answered at once and never held.
                if (FailSend) return Answer(HttpStatusCode.ServiceUnavailable, new { error = "Support unavailable" });
                if (DelayNextSend)
                {
                    // Cleared first so only one POST is held.
                    DelayNextSend = false;
                    var held = DelayedSend = new TaskCompletionSource<bool>();
                    // Cancelling the token cancels the held task, so the await throws. The
                    // registration is disposed once the wait ends.
                    using (token.Register(delegate { held.TrySetCanceled(); })) await held.Task;
                }
                // Every successful POST gets ticket SUP-12345. created follows SendCreated.
                return Answer(HttpStatusCode.OK, new { ok = true, ticketId = "SUP-12345", created = SendCreated });
            }

            static HttpResponseMessage Answer(HttpStatusCode status, object body)
            {
                return new HttpResponseMessage(status) { Content = new StringContent(Storage.Json().Serialize(body), Encoding.UTF8, "application/json") };
            }
        }
    }
}
