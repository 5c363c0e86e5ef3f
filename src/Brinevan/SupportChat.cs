using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// The support chat model, its client for the site's support API and the local chat state. No WPF
// type is named here: the self-tests run these classes under Mono.
namespace Brinevan
{
    internal sealed class SupportChatAttachment
    {
        internal string FileName;
        internal string MimeType;
        internal byte[] Data;
    }

    internal sealed class SupportChatMessage
    {
        internal string Id;
        /// <summary>"user" for the player; any other author is the administration.</summary>
        internal string Author;
        internal string Text;
        /// <summary>Absolute address of an attached image, or null.</summary>
        internal string ImageUrl;
        internal string CreatedAt;

        internal bool FromUser { get { return Author == "user"; } }
    }

    internal sealed class SupportChatHistory
    {
        internal string TicketId;
        internal List<SupportChatMessage> Messages;
    }

    internal sealed class SupportChatSendRequest
    {
        internal string SessionId;
        internal string TicketId;
        internal string Message;
        internal string Name;
        internal string Telegram;
        internal string Locale;
        internal SupportChatAttachment Attachment;
    }

    internal sealed class SupportChatSendResult
    {
        internal string TicketId;
        /// <summary>True when the server opened a new ticket for this message.</summary>
        internal bool Created;
    }

    /// <summary>
    /// A refusal from the support API. ErrorCode is the server's "error" text (the launcher matches
    /// it exactly); StatusCode is the HTTP status.
    /// </summary>
    internal sealed class SupportChatException : Exception
    {
        internal readonly string ErrorCode;
        internal readonly int StatusCode;

        internal SupportChatException(string errorCode, int statusCode) : base(errorCode)
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Talks to the site's support API: POST api/support-request/message (JSON, or multipart with
    /// an image) and GET api/support-request/messages for the ticket's history.
    /// </summary>
    internal sealed class SupportChatClient : IDisposable
    {
        internal const string SiteUrl = "https://game.example/";
        readonly HttpClient http;
        readonly Uri site = new Uri(SiteUrl);

        internal SupportChatClient() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
        {
        }

        internal SupportChatClient(HttpClient http)
        {
            this.http = http;
        }

        internal async Task<SupportChatSendResult> SendAsync(SupportChatSendRequest request, CancellationToken token)
        {
            var fields = new Dictionary<string, object>
            {
                { "sessionId", request.SessionId ?? "" }, { "ticketId", request.TicketId ?? "" },
                { "message", request.Message ?? "" }, { "name", request.Name ?? "" },
                { "telegram", request.Telegram ?? "" }, { "locale", request.Locale ?? "ru" }
            };
            HttpContent content;
            if (request.Attachment == null)
                content = new StringContent(Storage.Json().Serialize(fields), Encoding.UTF8, "application/json");
            else
            {
                // An image goes as multipart form data: the same fields plus the file.
                var form = new MultipartFormDataContent();
                foreach (KeyValuePair<string, object> field in fields) form.Add(new StringContent((string)field.Value, Encoding.UTF8), field.Key);
                var file = new ByteArrayContent(request.Attachment.Data);
                file.Headers.ContentType = new MediaTypeHeaderValue(request.Attachment.MimeType);
                form.Add(file, "image", request.Attachment.FileName);
                content = form;
            }
            using (content)
            using (HttpResponseMessage response = await http.PostAsync(new Uri(site, "api/support-request/message"), content, token).ConfigureAwait(false))
            {
                Dictionary<string, object> values = await ReadAsync(response).ConfigureAwait(false);
                object created;
                return new SupportChatSendResult
                {
                    TicketId = Text(values, "ticketId") ?? request.TicketId,
                    Created = values.TryGetValue("created", out created) && created is bool && (bool)created
                };
            }
        }

        internal async Task<SupportChatHistory> ReadHistoryAsync(string sessionId, string ticketId, CancellationToken token)
        {
            var address = new Uri(site, "api/support-request/messages?sessionId=" + Uri.EscapeDataString(sessionId ?? "") + "&ticketId=" + Uri.EscapeDataString(ticketId ?? ""));
            using (HttpResponseMessage response = await http.GetAsync(address, token).ConfigureAwait(false))
            {
                Dictionary<string, object> values = await ReadAsync(response).ConfigureAwait(false);
                var history = new SupportChatHistory { TicketId = Text(values, "ticketId") ?? ticketId ?? "", Messages = new List<SupportChatMessage>() };
                object list;
                if (values.TryGetValue("messages", out list) && list is System.Collections.IEnumerable)
                    foreach (Dictionary<string, object> item in ((System.Collections.IEnumerable)list).OfType<Dictionary<string, object>>())
                    {
                        string image = Text(item, "imageUrl");
                        history.Messages.Add(new SupportChatMessage
                        {
                            Id = Text(item, "id") ?? "", Author = Text(item, "author") ?? "", Text = Text(item, "text") ?? "",
                            ImageUrl = string.IsNullOrEmpty(image) ? null : new Uri(site, image).AbsoluteUri, CreatedAt = Text(item, "createdAt")
                        });
                    }
                return history;
            }
        }

        internal async Task<byte[]> ReadImageAsync(string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(new Uri(site, url), token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new SupportChatException("HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            http.Dispose();
        }

        /// <summary>The JSON object of the answer; a refusal becomes SupportChatException.</summary>
        static async Task<Dictionary<string, object>> ReadAsync(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Dictionary<string, object> values = null;
            try { values = Storage.Json().Deserialize<Dictionary<string, object>>(body); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            if (values == null) values = new Dictionary<string, object>();
            if (!response.IsSuccessStatusCode)
                throw new SupportChatException(Text(values, "error") ?? "HTTP " + (int)response.StatusCode, (int)response.StatusCode);
            return values;
        }

        static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
    }

    /// <summary>The player's side of the conversation, kept in the profile between runs.</summary>
    public sealed class SupportChatState
    {
        public string SessionId { get; set; }
        public string TicketId { get; set; }
        public string Draft { get; set; }
        public string Name { get; set; }
        public string Telegram { get; set; }
        /// <summary>Administrator replies not yet read in the chat window.</summary>
        public List<string> UnreadMessageIds { get; set; }
        /// <summary>The ticket the notification cursor follows, and the replies it already announced.</summary>
        public string NotifiedTicketId { get; set; }
        public List<string> NotifiedMessageIds { get; set; }

        public SupportChatState()
        {
            SessionId = TicketId = Draft = Name = Telegram = NotifiedTicketId = "";
            UnreadMessageIds = new List<string>();
            NotifiedMessageIds = new List<string>();
        }
    }

    /// <summary>
    /// support-chat.dat in the profile folder, encrypted for the Windows user like the account vault.
    /// </summary>
    internal sealed class SupportChatStorage
    {
        readonly string path;

        internal SupportChatStorage(string folder)
        {
            path = Path.Combine(folder, "support-chat.dat");
        }

        /// <summary>
        /// No file gives a fresh session, not yet written. An unreadable file throws and is left
        /// as it is.
        /// </summary>
        internal SupportChatState Load()
        {
            if (!File.Exists(path)) return new SupportChatState { SessionId = Guid.NewGuid().ToString() };
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try
            {
                SupportChatState state = Storage.Json().Deserialize<SupportChatState>(Encoding.UTF8.GetString(bytes)) ?? new SupportChatState();
                if (string.IsNullOrEmpty(state.SessionId)) state.SessionId = Guid.NewGuid().ToString();
                if (state.UnreadMessageIds == null) state.UnreadMessageIds = new List<string>();
                if (state.NotifiedMessageIds == null) state.NotifiedMessageIds = new List<string>();
                return state;
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        internal void Save(SupportChatState state)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Storage.Json().Serialize(state));
            try { Storage.WriteAtomic(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>Forgets the locally kept conversation; the next Load starts a fresh session.</summary>
        internal Task DeleteCached()
        {
            return Task.Run(delegate { if (File.Exists(path)) File.Delete(path); });
        }
    }

    /// <summary>
    /// Decides which administrator replies are new. A ticket seen for the first time starts from
    /// what it already holds, so old replies do not alert.
    /// </summary>
    internal sealed class SupportChatNotificationCursor
    {
        readonly SupportChatState state;

        internal SupportChatNotificationCursor(SupportChatState state)
        {
            this.state = state;
        }

        /// <summary>Returns the replies not yet announced and counts them as unread.</summary>
        internal List<SupportChatMessage> Observe(SupportChatHistory history)
        {
            List<SupportChatMessage> replies = (history.Messages ?? new List<SupportChatMessage>()).Where(message => !message.FromUser).ToList();
            string ticket = history.TicketId ?? "";
            if (state.NotifiedTicketId != ticket)
            {
                state.NotifiedTicketId = ticket;
                state.NotifiedMessageIds = replies.Select(message => message.Id).ToList();
                state.UnreadMessageIds = new List<string>();
                return new List<SupportChatMessage>();
            }
            List<SupportChatMessage> fresh = replies.Where(message => !state.NotifiedMessageIds.Contains(message.Id)).ToList();
            foreach (SupportChatMessage message in fresh)
                if (!state.UnreadMessageIds.Contains(message.Id)) state.UnreadMessageIds.Add(message.Id);
            return fresh;
        }

        /// <summary>Announced or read replies are not returned by Observe again.</summary>
        internal void Acknowledge(IEnumerable<string> ids)
        {
            foreach (string id in ids.ToList())
                if (!state.NotifiedMessageIds.Contains(id)) state.NotifiedMessageIds.Add(id);
        }
    }

    /// <summary>
    /// Unread posts of one Telegram feed: posts newer than the last one read. The last read post
    /// id is kept in the profile, one file per feed.
    /// </summary>
    internal sealed class TelegramUnreadCursor
    {
        readonly string path;
        int lastRead;
        List<int> posts = new List<int>();

        internal TelegramUnreadCursor(string folder, string feed)
        {
            path = Path.Combine(folder, "telegram-" + feed + ".txt");
            try { if (File.Exists(path)) lastRead = int.Parse(File.ReadAllText(path).Trim(), System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            catch (OverflowException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        internal int Unread
        {
            get { return posts.Count(id => id > lastRead); }
        }

        /// <summary>The post ids the feed holds now.</summary>
        internal void Replace(List<int> ids)
        {
            posts = ids.ToList();
        }

        internal void MarkRead()
        {
            if (posts.Count == 0 || posts.Max() <= lastRead) return;
            lastRead = posts.Max();
            Storage.WriteAtomic(path, Encoding.UTF8.GetBytes(lastRead.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
