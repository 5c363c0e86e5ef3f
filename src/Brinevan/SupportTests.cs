/*
 * Exercises SupportChatClient over the in-process handler: JSON and multipart sends, history reads
 * and a refused send. It then covers the notification cursor over successive histories, the state
 * file stored under the given folder, and per-feed unread counters. The chat checks share one
 * Fixture whose messages and switches accumulate, so later checks rely on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brinevan
{
    /// <summary>Support chat client, its stored state and the unread cursors; WPF-free.</summary>
    internal static class SupportTests
    {
        internal static void Run(string folder, Action<bool, string> assert)
        {
            string root = Path.Combine(folder, "support");
            Directory.CreateDirectory(root);
            using (var server = new SupportChatTests.Fixture())
            {
                // The space in the session id tests escaping, and the Cyrillic text tests
                // non-ASCII bodies.
                var request = new SupportChatSendRequest { SessionId = "s 1", TicketId = "", Message = "Вопрос", Name = "Игрок", Telegram = "@player", Locale = "en" };
                SupportChatSendResult result = server.Client.SendAsync(request, CancellationToken.None).Result;
                SupportChatTests.RequestRecord post = server.Requests.Last();
                var fields = Storage.Json().Deserialize<Dictionary<string, object>>(post.Body);
                assert(post.Method == "POST" && post.Uri.AbsoluteUri == "https://game.example/api/support-request/message" && post.ContentType.StartsWith("application/json") && (string)fields["sessionId"] == "s 1" && (string)fields["message"] == "Вопрос" && (string)fields["telegram"] == "@player" && (string)fields["locale"] == "en" && result.TicketId == "SUP-12345" && result.Created, "support message posts JSON to the site's support API and reads the ticket receipt");

                // With SendCreated off, the receipt must report an existing ticket.
                server.SendCreated = false;
                // A three-byte image turns the same request into a multipart form.
                request.Attachment = new SupportChatAttachment { FileName = "shot.png", MimeType = "image/png", Data = new byte[] { 1, 2, 3 } };
                result = server.Client.SendAsync(request, CancellationToken.None).Result;
                post = server.Requests.Last();
                assert(post.ContentType.StartsWith("multipart/form-data") && post.Body.Contains("shot.png") && post.Body.Contains("image/png") && post.Body.Contains("sessionId") && post.Body.Contains("Вопрос") && !result.Created, "an image is sent as a multipart form with the message fields");

                server.Messages.Add(SupportChatTests.Message("m1", "user", "Вопрос"));
                server.Messages.Add(SupportChatTests.Message("m2", "gm", "Ответ"));
                SupportChatHistory history = server.Client.ReadHistoryAsync("s 1", "SUP-12345", CancellationToken.None).Result;
                Uri asked = server.Requests.Last().Uri;
                // The space in the session id must arrive escaped as %20.
                assert(asked.AbsolutePath == "/api/support-request/messages" && asked.Query.Contains("sessionId=s%201") && asked.Query.Contains("ticketId=SUP-12345") && history.TicketId == "SUP-12345" && history.Messages.Count == 2 && history.Messages[0].FromUser && !history.Messages[1].FromUser && history.Messages[1].Text == "Ответ", "history is read for the session and ticket with the administrator's replies");

                // Wait wraps the failure in an AggregateException, so the inner exception is
                // unwrapped.
                server.FailSend = true;
                SupportChatException refused = null;
                try { server.Client.SendAsync(request, CancellationToken.None).Wait(); }
                catch (AggregateException error) { refused = error.InnerException as SupportChatException; }
                assert(refused != null && refused.StatusCode == 503 && refused.ErrorCode == "Support unavailable", "a refused send carries the server's error code and HTTP status");

                // The first sight of a ticket alerts nothing; a later reply alerts until acknowledged.
                var state = new SupportChatState { TicketId = "SUP-12345" };
                var cursor = new SupportChatNotificationCursor(state);
                // The first observation finds m1 and m2 but must report nothing.
                List<SupportChatMessage> first = cursor.Observe(history);
                server.Messages.Add(SupportChatTests.Message("m3", "gm", "Ещё ответ"));
                history = server.Client.ReadHistoryAsync("s 1", "SUP-12345", CancellationToken.None).Result;
                List<SupportChatMessage> fresh = cursor.Observe(history);
                // After acknowledging m3, the same history reports nothing, yet m3 must stay in
                // UnreadMessageIds.
                cursor.Acknowledge(fresh.Select(message => message.Id));
                bool quiet = cursor.Observe(history).Count == 0;
                assert(first.Count == 0 && fresh.Select(message => message.Id).SequenceEqual(new[] { "m3" }) && state.UnreadMessageIds.SequenceEqual(new[] { "m3" }) && quiet, "only a new administrator reply alerts, once, and stays unread");
                // A history for another ticket must clear the unread ids and record SUP-2.
                cursor.Observe(new SupportChatHistory { TicketId = "SUP-2" });
                assert(state.UnreadMessageIds.Count == 0 && state.NotifiedTicketId == "SUP-2", "a new ticket restarts the notification cursor");

                var storage = new SupportChatStorage(root);
                // Loading from an empty folder must give a state with a fresh GUID session id.
                SupportChatState saved = storage.Load();
                // The digits are searched for in the raw file to show the draft is not stored as
                // plain text.
                saved.Draft = "черновик-85139";
                saved.UnreadMessageIds.Add("m3");
                storage.Save(saved);
                SupportChatState loaded = new SupportChatStorage(root).Load();
                string file = Path.Combine(root, "support-chat.dat");
                Guid session;
                assert(Guid.TryParse(saved.SessionId, out session) && loaded.SessionId == saved.SessionId && loaded.Draft == saved.Draft && loaded.UnreadMessageIds.Contains("m3") && !File.ReadAllText(file).Contains("85139"), "support chat state round-trips encrypted with its fresh session id");
                // After deletion the file is gone, and the next Load must start another session.
                storage.DeleteCached().Wait();
                assert(!File.Exists(file) && storage.Load().SessionId != saved.SessionId, "deleting the cached chat starts a new session");
            }

            // Each feed name keeps its own cursor in root.
            var telegram = new TelegramUnreadCursor(root, "dramevex");
            // Ids 5 and 7 give 2 unread. After MarkRead, a reopened cursor sees only 9 as new,
            // while another feed counts its 5.
            telegram.Replace(new List<int> { 5, 7 });
            int before = telegram.Unread;
            telegram.MarkRead();
            var reopened = new TelegramUnreadCursor(root, "dramevex");
            reopened.Replace(new List<int> { 5, 7, 9 });
            var other = new TelegramUnreadCursor(root, "dramevexcommunity");
            other.Replace(new List<int> { 5 });
            assert(before == 2 && telegram.Unread == 0 && reopened.Unread == 1 && other.Unread == 1, "a Telegram feed counts posts after the last one read, kept per feed in the profile");
        }
    }
}
