/*
 * Drives the launcher's error-reporting path end to end inside a real WPF window with a recorded
 * support HTTP client, and stops at the first failed check. RunStandalone creates one scratch
 * folder, runs every scenario in a fixed order, and writes the collected PASS lines to the output
 * file only when all of them succeed. Each scenario builds its own Fixture. The Fixture writes a
 * profile with settings, a saved account and an optional support session, then swaps the
 * launcher's confirmation, support-client, notification and chat-opening hooks for recorders.
 * Async launcher calls are waited on by pumping nested dispatcher frames in WaitFor, so their
 * continuations keep running on the window's dispatcher thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TalroNo;

namespace Brinevan
{
    /// <summary>
    /// Every scenario takes the shared assert delegate. A false check therefore ends the whole run,
    /// and the exception message carries that check's name.
    /// </summary>
    internal static class ErrorReportingTests
    {
        /// <summary>
        /// Composer draft stored in the initial support state. Most scenarios assert it is still
        /// the saved draft afterwards, which shows that an automatic report never overwrites it.
        /// </summary>
        private const string Draft = "Мой обычный вопрос. Не заменять отчётом.";
        /// <summary>
        /// Password saved into every Fixture's account vault. Reports and request bodies are
        /// searched for it to show that saved credentials never leave with a report.
        /// </summary>
        private const string Password = "fixture_error_report_secret_85139";

        /// <summary>
        /// Runs the scenarios in a fixed order, each in its own subfolder. They still share
        /// process-wide state such as Locale.Language, which Consent restores in a finally block.
        /// </summary>
        internal static void RunStandalone(string output)
        {
            string parent = Path.GetDirectoryName(Path.GetFullPath(output));
            // The "N" format gives 32 hex digits without dashes, so every run gets a new fixture
            // folder beside the output file.
            string folder = Path.Combine(parent, "error-report-fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var checks = new List<string>();
            // A false check throws at once, so later scenarios are skipped and no output file is
            // written. Passing checks are collected in the order they ran.
            Action<bool, string> assert = delegate(bool ok, string name) { if (!ok) throw new Exception("ERROR REPORT FAIL: " + name); checks.Add("PASS: " + name); };
            // ReportLimit takes no folder because it only builds a report string.
            Consent(folder, assert); AutoLoginReport(folder, assert); FileFailureReport(folder, assert); LongPathFailureReport(folder, assert); GameRunningWarning(folder, assert); ReportAndReply(folder, assert); Failure(folder, assert); FreshSession(folder, assert); PersistFailure(folder, assert); DelayedReport(folder, assert); ManualSendRace(folder, assert); ReportLimit(assert);
            // The summary counts the collected checks. The fixture folder path is appended so its
            // files can be inspected afterwards, since nothing here deletes it.
            File.WriteAllLines(output, checks.Concat(new[] { "ALL " + checks.Count + " ERROR REPORT CHECKS PASSED", "Fixtures: " + folder }));
        }

        private static Exception FixtureError()
        {
            // Builds a two-level failure: an IOException wrapping a Win32Exception with native
            // code 145. Tests use it to check that a report carries the inner Windows code, its
            // message and the inner exception's type name.
            return new IOException("Папка не пуста — fixture.dll", new Win32Exception(145, "Fixture directory is not empty"));
        }

        /// <summary>
        /// Checks that autologin diagnostics attached through Exception.Data reach the user. The
        /// first attempt is declined so the question text can be inspected; the second is accepted
        /// so the POST body can be inspected.
        /// </summary>
        private static void AutoLoginReport(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "autologin-report", true, true))
            {
                var error = new IOException("Модуль автологина закрыл соединение.");
                // The summary and a newline-separated list of log paths are stored under keys
                // defined by AutoLogin. The dialog is expected to show both log paths, while the
                // sent message quotes only the summary.
                error.Data[AutoLogin.SummaryKey] = "run=fixture-run last_state=LOGIN_SUBMITTED game_exited=False";
                error.Data[AutoLogin.LogsKey] = "fixture/autologin.log\nfixture/autologin-native.log";
                // Returning false declines consent, so no request may be recorded. The question
                // text is kept for the assertion below.
                string question = null; test.Launcher.ConfirmErrorReport = delegate(string text) { question = text; return false; };
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(error, "Запуск / автологин", null), "declined autologin report");
                assert(question.Contains("Логи автологина: ") && question.Contains("autologin.log") && question.Contains("autologin-native.log") && test.Http.Requests.Count == 0, "autologin error shows both log paths and preserves explicit reporting consent");
                test.Launcher.ConfirmErrorReport = delegate { return true; };
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(error, "Запуск / автологин", null), "autologin report with diagnostic summary");
                // Single throws if there is no POST or more than one, so this line also asserts
                // that exactly one report was sent.
                string message = (string)Storage.Json().Deserialize<Dictionary<string, object>>(test.Http.Requests.Single(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }).Body)["message"];
                // The message must keep the summary fields but leave out the saved password, the
                // saved login and the local log path, which appeared only in the confirmation
                // dialog.
                assert(message.Contains("Автологин: run=fixture-run") && message.Contains("game_exited=False") && !message.Contains(Password) && !message.Contains("fixture_report_login") && !message.Contains("fixture/autologin.log"), "consented support report includes autologin state without account secrets or full local log contents");
            }
        }

        /// <summary>
        /// Reproduces a real replace failure on disk. It then follows the captured diagnostics
        /// through logging, exception wrapping, the confirmation dialog, the sent report and the
        /// bounded report builder.
        /// </summary>
        private static void FileFailureReport(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "file-failure-report", true, true))
            {
                // The client folder sits beside the profile folder, matching the layout the
                // Fixture constructor creates.
                string clientRoot = Path.Combine(Path.GetDirectoryName(test.Store.Folder), "client");
                string blocked = Path.Combine(clientRoot, "system", "blocked.dat");
                string verified = Path.Combine(clientRoot, "verified.download");
                // A directory is created at the path of blocked.dat and a file is put inside it.
                // The target is then a nonempty directory, so replacing it with a file has to
                // fail.
                Directory.CreateDirectory(blocked);
                string retained = Path.Combine(blocked, "retained.bin");
                byte[] retainedBytes = new byte[] { 11, 23, 37 }, verifiedBytes = new byte[] { 41, 53 };
                File.WriteAllBytes(retained, retainedBytes); File.WriteAllBytes(verified, verifiedBytes);
                Exception primary = null;
                // The exception is kept without checking its type, so the test accepts whatever
                // error Storage.Replace raises.
                try { Storage.Replace(verified, blocked); }
                catch (Exception ex) { primary = ex; }
                // Both files are compared byte for byte after the failure, showing that neither
                // the directory's content nor the verified download was removed or overwritten.
                assert(primary != null && File.ReadAllBytes(retained).SequenceEqual(retainedBytes) && File.ReadAllBytes(verified).SequenceEqual(verifiedBytes), "real installation failure preserves a nonempty target directory and verified source file");
                // The returned log path is passed to the error dialog later. FailureDetails then
                // reads the diagnostics captured for the same exception.
                string log = UpdateService.LogUpdateFailure("replace-file", blocked, primary, verified, test.Store.Folder);
                UpdateService.UpdateFailureDetails details = UpdateService.FailureDetails(primary);
                string text = details == null ? "" : details.Text;
                // size= is checked against the source length, 2 bytes here. attributes=Directory
                // and targetState=directory describe the blocked target.
                assert(details != null && details.Path == blocked && text.Contains("phase=replace-file") && text.Contains("target=" + blocked) && text.Contains("source=" + verified) && text.Contains("targetState=directory") && text.Contains("sourceState=file") && text.Contains("attributes=Directory") && text.Contains("size=" + verifiedBytes.Length), "installation failure captures the exact paths and filesystem states for support");
                // The same primary exception is logged again for a later phase, then wrapped and
                // logged against the client root. None of this may replace the replace-file
                // diagnostics.
                UpdateService.LogUpdateFailure("install", blocked, primary, null, test.Store.Folder);
                IOException outer = new IOException("Не удалось установить файл клиента.", primary);
                UpdateService.LogUpdateFailure("launcher-repair", clientRoot, outer, null, test.Store.Folder);
                UpdateService.UpdateFailureDetails outerDetails = UpdateService.FailureDetails(outer);
                // FailureDetails on the wrapper must return the inner exception's details
                // unchanged, so the dialog names the real file and not the client root.
                assert(outerDetails != null && outerDetails.Path == blocked && outerDetails.Text == text, "outer installation and launcher logs preserve the original file context through exception wrapping");
                string question = null; test.Launcher.ConfirmErrorReport = delegate(string value) { question = value; return true; };
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(outer, "Восстановление клиента", log), "automatic report for a real file installation failure");
                string message = (string)Storage.Json().Deserialize<Dictionary<string, object>>(test.Http.Requests.Single(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }).Body)["message"];
                assert(question != null && question.Contains("Файл: " + blocked), "installation error dialog identifies the exact problem file through a wrapped exception");
                // HResult is checked as eight uppercase hex digits (X8). The 2000-character bound
                // is the support API's message limit, which ReportLimit also checks.
                assert(message.Contains("target=" + blocked) && message.Contains("source=" + verified) && message.Contains("targetState=directory") && message.Contains("sourceState=file") && message.Contains("HResult=0x" + primary.HResult.ToString("X8")) && message.Length <= 2000, "approved automatic report sends both installation paths, filesystem states and original Windows failure code through the support API");
                // A 12000-character message wrapped around the failure makes the report overflow.
                // Trimming it to 2000 characters must drop message text, not the diagnostics or
                // the version.
                string humanReport = Launcher.BuildErrorReport(new IOException(new string('ж', 12000), outer), "Восстановление клиента");
                assert(humanReport.Length <= 2000 && humanReport.Contains("target=" + blocked) && humanReport.Contains("source=" + verified) && humanReport.Contains("targetState=directory") && humanReport.Contains("sourceState=file") && humanReport.Contains("HResult=0x" + primary.HResult.ToString("X8")) && humanReport.Contains(SelfUpdateService.CurrentVersion.ToString(3)), "long error text cannot displace installation paths, states or original failure code from the bounded support report");
                var accessDenied = new UnauthorizedAccessException("Отказано в доступе по данному пути.");
                // CaptureFailure records details for an exception without writing a log.
                // BuildErrorReport can then still find both paths for a bare
                // UnauthorizedAccessException.
                UpdateService.CaptureFailure("replace-file", blocked, accessDenied, verified);
                string accessDeniedReport = Launcher.BuildErrorReport(accessDenied, "Восстановление клиента");
                // UnauthorizedAccessException carries HResult 0x80070005, whose low word is
                // Windows error 5. The report must show both forms.
                assert(accessDeniedReport.Contains("HResult=0x80070005 Win32Error=5") && accessDeniedReport.Contains("target=" + blocked) && accessDeniedReport.Contains("source=" + verified) && accessDeniedReport.Contains("targetState=directory") && accessDeniedReport.Contains("sourceState=file") && Launcher.UpdateErrorMessage(accessDenied).Contains("Файл: " + blocked), "access-denied report retains Windows error 5 and includes both paths and their states without guessing the cause");
            }
        }

        /// <summary>
        /// Two very long paths push the diagnostics past one message. The test checks that they are
        /// split into numbered parts under a single consent and within a single conversation.
        /// </summary>
        private static void LongPathFailureReport(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "long-path-failure-report", true, true))
            {
                test.Http.SendCreated = false;
                string clientRoot = Path.Combine(Path.GetDirectoryName(test.Store.Folder), "client");
                // Each path holds six 200-character segments joined by backslashes, which is 1205
                // characters before the root and file name. The two paths alone therefore exceed
                // the 2000-character message limit.
                string longTarget = Path.Combine(clientRoot, "system", string.Join("\\", Enumerable.Repeat(new string('t', 200), 6).ToArray()), "denied.dat");
                string longSource = Path.Combine(clientRoot, "cache", string.Join("\\", Enumerable.Repeat(new string('s', 200), 6).ToArray()), "verified.download");
                var deniedAccess = new UnauthorizedAccessException("Отказано в доступе по данному пути.");
                UpdateService.CaptureFailure("replace-file", longTarget, deniedAccess, longSource);
                int confirmations = 0; string question = null;
                // Counting confirmations shows that one consent covers every part.
                test.Launcher.ConfirmErrorReport = delegate(string value) { confirmations++; question = value; return true; };
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(deniedAccess, "Восстановление клиента", null), "automatic report with two full long file paths");
                // Every POST body is deserialized in order, so messages[0] is the first part sent.
                Dictionary<string, object>[] fields = test.Http.Requests.Where(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }).Select(delegate(SupportChatTests.RequestRecord request) { return Storage.Json().Deserialize<Dictionary<string, object>>(request.Body); }).ToArray();
                string[] messages = fields.Select(delegate(Dictionary<string, object> values) { return (string)values["message"]; }).ToArray();
                // Every POST must carry the same session and ticket and stay at or below 2000
                // characters. The first one must keep the Windows code and the version, plus the
                // note that more parts follow.
                assert(confirmations == 1 && question.Contains("Файл: " + longTarget) && messages.Length > 1 && messages.All(delegate(string text) { return text.Length <= 2000; }) && fields.All(delegate(Dictionary<string, object> values) { return (string)values["sessionId"] == "11111111-1111-4111-8111-111111111111" && (string)values["ticketId"] == "SUP-12345"; }) && messages[0].Contains("Полная диагностика файлов отправлена в следующих сообщениях.") && messages[0].Contains("HResult=0x80070005 Win32Error=5") && messages[0].Contains(SelfUpdateService.CurrentVersion.ToString(3)), "long file diagnostics use one reporting consent and bounded messages in the same support conversation while the first message retains the Windows error code");
                string complete = string.Join("\n", messages);
                assert(complete.Contains("target=" + longTarget) && complete.Contains("source=" + longSource) && complete.Contains("targetState=") && complete.Contains("sourceState=") && complete.Contains("HResult=0x80070005 Win32Error=5"), "multipart support report preserves both full long paths and both filesystem states without assuming the denied-access cause");
                // Each later part starts with a header line. Cutting each one after its first '\n'
                // and joining the rest with newlines must rebuild the captured text exactly, so
                // parts may split only at line breaks and may lose no line.
                string reconstructed = string.Join(Environment.NewLine, messages.Skip(1).Select(delegate(string text) { return text.Substring(text.IndexOf('\n') + 1); }));
                // TrimEnd drops only the trailing line breaks of the captured text, so a final
                // newline does not affect the comparison.
                assert(reconstructed == UpdateService.FailureDetails(deniedAccess).Text.TrimEnd('\r', '\n') && messages.Skip(1).All(delegate(string text) { return text.StartsWith("Диагностика файлов (часть "); }) && test.State().Draft == Draft && test.Opened.Count == 1 && !test.Opened[0].Error, "numbered diagnostic parts preserve all captured diagnostic lines and complete one report without replacing the ordinary draft");
            }
        }

        /// <summary>
        /// Checks that declining sends nothing, opens no chat and leaves the stored draft and
        /// ticket alone, in both Russian and English prompts.
        /// </summary>
        private static void Consent(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "consent", true, true))
            {
                string question = null;
                test.Launcher.ConfirmErrorReport = delegate(string text) { question = text; return false; };
                // The third argument is the local log path, which the question must quote next to
                // the error text.
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", "fixture update-error.log"), "declined error report");
                assert(question != null && question.Contains("Сообщить администрации?") && question.Contains("Папка не пуста") && question.Contains("fixture update-error.log"), "Russian error dialog presents the error, local diagnostic and explicit reporting choice");
                assert(test.Http.Requests.Count == 0 && test.Opened.Count == 0, "declining consent makes no support request and opens no support chat");
                // Locale.Language is process-wide, so the finally block restores Russian before
                // later scenarios run. The confirmation delegate still writes into question, so
                // the next assertion reads the English prompt.
                Locale.Language = "en";
                try
                {
                    Complete(test, test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Client download", null), "English declined error report");
                    assert(question.Contains("Report this error to the administration?"), "English error dialog asks for explicit reporting consent");
                }
                finally { Locale.Language = "ru"; }
                assert(test.State().Draft == Draft && test.State().TicketId == "SUP-12345", "declining consent preserves the existing support draft and ticket");
            }
        }

        /// <summary>
        /// A GameRunningException must skip reporting altogether. The test counts confirmations and
        /// HTTP requests and collects NotifyGameRunning notices instead.
        /// </summary>
        private static void GameRunningWarning(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "game-running-warning", true, true))
            {
                int confirmations = 0;
                var notices = new List<string>(); test.Launcher.ConfirmErrorReport = delegate(string text) { confirmations++; return true; }; test.Launcher.NotifyGameRunning = notices.Add;
                var running = new GameRunningException();
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(running, "Скачивание клиента", null), "game-running warning");
                // notices must contain the exception's own message exactly once.
                assert(confirmations == 0 && test.Http.Requests.Count == 0 && test.Opened.Count == 0 && notices.SequenceEqual(new[] { running.Message }), "running game shows one ordinary notice without reporting consent, support HTTP or a support chat");
                assert(test.State().Draft == Draft && test.State().TicketId == "SUP-12345" && test.Launcher.CanInstallSelfUpdate, "running-game notice leaves the support draft and ticket unchanged and releases the self-update gate");
                string clientFolder = Path.Combine(Path.GetDirectoryName(test.Store.Folder), "client");
                string fallback = Path.Combine(Path.GetDirectoryName(test.Store.Folder), "diagnostic-fallback");
                // BindingFlags.NonPublic also matches internal members, so reflection finds
                // LogUpdateFailure. The fallback argument names a folder that must never be
                // created.
                MethodInfo method = typeof(UpdateService).GetMethod("LogUpdateFailure", BindingFlags.NonPublic | BindingFlags.Static);
                object log = method.Invoke(null, new object[] { "client-update", clientFolder, running, null, fallback });
                // A null return means no log was written. The search covers the client folder
                // recursively, and the fallback folder must not exist at all.
                assert(log == null && !Directory.EnumerateFiles(clientFolder, "*.log", SearchOption.AllDirectories).Any() && !Directory.Exists(fallback), "running-game warning creates no primary or fallback error log");
            }
        }

        /// <summary>
        /// Covers a successful report from the POST through reply polling, notification, rendering
        /// and marking read. It then sends another report while the chat composer holds unsent text
        /// and an attachment.
        /// </summary>
        private static void ReportAndReply(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "report-and-reply", true, true))
            {
                test.Http.SendCreated = false;
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null), "approved automatic error report");
                SupportChatTests.RequestRecord post = test.Http.Requests.Single(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; });
                var fields = Storage.Json().Deserialize<Dictionary<string, object>>(post.Body);
                string message = (string)fields["message"];
                // The body is deserialized into Dictionary<string, object>, so string values are
                // cast. Matching the Fixture's stored session and ticket shows the report joined
                // the existing conversation.
                assert(post.Uri.AbsolutePath == "/api/support-request/message" && post.ContentType.StartsWith("application/json") && (string)fields["sessionId"] == "11111111-1111-4111-8111-111111111111" && (string)fields["ticketId"] == "SUP-12345" && (string)fields["locale"] == "ru", "approved report sends once through the existing support API with the same session and ticket");
                assert(message.StartsWith("У пользователя ошибка (") && message.Contains("Скачивание клиента") && message.Contains("Папка не пуста") && message.Contains(SelfUpdateService.CurrentVersion.ToString(3)) && message.Contains("HResult") && message.Contains("145") && message.Contains("Win32Exception"), "automatic report includes the requested Russian prefix, operation, launcher version and Windows exception details");
                assert(test.State().TicketId == "SUP-12345" && test.State().Draft == Draft && test.Opened.Count == 1 && !test.Opened[0].Error, "successful report saves its receipt and opens support with a successful status without replacing the draft");
                // The private supportTimer is read through reflection. An enabled timer, together
                // with a GET carrying the same session and ticket, shows that reply polling
                // started.
                assert(test.Http.Requests.Any(delegate(SupportChatTests.RequestRecord request) { return request.Method == "GET" && request.Uri.Query.Contains("sessionId=11111111-1111-4111-8111-111111111111") && request.Uri.Query.Contains("ticketId=SUP-12345"); }) && ((DispatcherTimer)Field(test.Launcher, "supportTimer")).IsEnabled, "report starts reply polling in the same support conversation");
                // The vault file is compared with the bytes captured right after the Fixture saved
                // the account. The POST body is also searched for that content in Base64 form.
                assert(!post.Body.Contains(Password) && !post.Body.Contains("accounts.dat") && !post.Body.Contains(Convert.ToBase64String(test.AccountBytes)) && File.ReadAllBytes(Path.Combine(test.Store.Folder, "accounts.dat")).SequenceEqual(test.AccountBytes), "error report does not attach account storage or saved passwords and leaves the account vault unchanged");
                test.Http.Messages.Add(SupportChatTests.Message("reported-error-gm", "gm", "Администратор: повторите загрузку после ответа."));
                // Polling twice with a single new message checks that a message already notified
                // is not notified again.
                Complete(test, test.Launcher.PollSupportAsync(), "administrator reply after error report");
                Complete(test, test.Launcher.PollSupportAsync(), "administrator reply notification deduplication");
                assert(test.Notifications.Select(delegate(SupportChatMessage item) { return item.Id; }).SequenceEqual(new[] { "reported-error-gm" }) && test.State().UnreadMessageIds.Contains("reported-error-gm"), "administrator reply becomes one notification and an unread message in the updater");
                // The delegate runs inside the open support dialog. Chat closes the dialog
                // afterwards and rethrows any failure.
                test.Chat(delegate(Window dialog) {
                    WaitFor(delegate { return Descendants((StackPanel)dialog.FindName("SupportMessages")).OfType<TextBlock>().Any(delegate(TextBlock text) { return text.Text == "Администратор: повторите загрузку после ответа."; }); }, "render reported-error reply");
                    assert(((TextBox)dialog.FindName("SupportMessageInput")).Text == Draft && Descendants((StackPanel)dialog.FindName("SupportMessages")).OfType<TextBlock>().Any(delegate(TextBlock text) { return text.Text == "Support"; }), "support chat renders the administrator reply and preserves the ordinary composer draft");
                    // MarkSupportRead is private and is called through reflection. The state is
                    // reloaded from disk to confirm the unread ID was removed.
                    Invoke(test.Launcher, "MarkSupportRead"); assert(!test.State().UnreadMessageIds.Contains("reported-error-gm"), "a rendered administrator reply can be marked read by the existing support chat");
                    TextBox input = (TextBox)dialog.FindName("SupportMessageInput"); input.Text = "Несохранённый вопрос перед отчётом";
                    SupportChatAttachment attachment = new SupportChatAttachment { FileName = "draft-only.png", MimeType = "image/png", Data = new byte[] { 1, 2, 3 } };
                    // The attachment goes through the private setter, so the check below can
                    // compare it by reference.
                    Invoke(test.Launcher, "SetSupportAttachment", attachment);
                    Complete(test, test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Установка файла", null), "report while ordinary composer is open");
                    // The saved draft must equal the live text. The report path therefore keeps
                    // the composer's current text rather than the older stored draft.
                    assert(input.Text == "Несохранённый вопрос перед отчётом" && object.ReferenceEquals(Field(test.Launcher, "supportAttachment"), attachment) && test.State().Draft == input.Text, "report preserves live composer text, its saved draft and its attachment");
                    assert(test.Http.Requests.Where(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }).All(delegate(SupportChatTests.RequestRecord request) { return request.ContentType.StartsWith("application/json") && !request.Body.Contains("draft-only.png"); }), "automatic reports do not accidentally send the user's unrelated composer attachment");
                });
            }
        }

        /// <summary>
        /// With FailSend set, the one POST fails. The chat must then open in error state with the
        /// service-unavailable text, and the draft, ticket and self-update gate are checked
        /// afterwards.
        /// </summary>
        private static void Failure(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "failed-report", true, true))
            {
                test.Http.FailSend = true;
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null), "HTTP 503 automatic report");
                assert(test.Http.Requests.Count(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }) == 1 && test.Opened.Count == 1 && test.Opened[0].Error && test.Opened[0].Text.Contains("Поддержка временно недоступна"), "HTTP 503 opens support with a send failure instead of pretending the error was reported");
                assert(test.State().Draft == Draft && test.State().TicketId == "SUP-12345" && test.Launcher.CanInstallSelfUpdate, "failed report retains the player's draft and ticket and releases the self-update gate");
            }
        }

        /// <summary>
        /// Starts with no stored support state and holds the first POST. This lets the test inspect
        /// the session saved before sending, while no receipt exists yet.
        /// </summary>
        private static void FreshSession(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "fresh-session-report", false, false))
            {
                test.Http.DelayNextSend = true;
                Task pending = test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null);
                WaitFor(delegate { return test.Http.DelayedSend != null; }, "first fresh-profile report POST");
                SupportChatTests.RequestRecord post = test.Http.Requests.Single(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; });
                string sessionId = (string)Storage.Json().Deserialize<Dictionary<string, object>>(post.Body)["sessionId"];
                // The session ID in the POST body must match the one on disk, and no ticket may be
                // stored yet.
                assert(File.Exists(Path.Combine(test.Store.Folder, "support-chat.dat")) && test.State().SessionId == sessionId && string.IsNullOrEmpty(test.State().TicketId), "first error report persists its fresh support session before the HTTP receipt exists");
                // Closing the window must finish the pending report without a second POST and
                // without opening the chat.
                test.Launcher.Window.Close(); Complete(test, pending, "fresh-profile report cancellation on close");
                assert(test.Http.Requests.Count(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }) == 1 && test.Opened.Count == 0 && test.State().SessionId == sessionId, "closing during the first report cancels the request without another POST and preserves the exact session for reopening");
            }
        }

        /// <summary>
        /// A directory named support-chat.dat occupies the state file's path, so saving a fresh
        /// session fails. The test expects no POST, an error chat and a released gate.
        /// </summary>
        private static void PersistFailure(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "session-persist-failure", false, false))
            {
                Directory.CreateDirectory(Path.Combine(test.Store.Folder, "support-chat.dat"));
                Complete(test, test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null), "fresh support session persistence failure");
                assert(!test.Http.Requests.Any(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }) && test.Opened.Count == 1 && test.Opened[0].Error && test.Opened[0].Text.Contains("Не удалось отправить ошибку администрации") && test.Launcher.CanInstallSelfUpdate, "a support-session save failure blocks the POST, reports failure in the chat and releases the self-update gate");
            }
        }

        /// <summary>
        /// The stored state starts with an empty ticket, so the ticket seen after release must come
        /// from the held send's receipt.
        /// </summary>
        private static void DelayedReport(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "delayed-report", false, true))
            {
                test.Http.DelayNextSend = true;
                Task first = test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null);
                WaitFor(delegate { return test.Http.DelayedSend != null; }, "held automatic report POST");
                // The second call starts while the first POST is still held, and it must not
                // produce another POST.
                Task duplicate = test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null);
                assert(!first.IsCompleted && !test.Launcher.CanInstallSelfUpdate && test.Http.Requests.Count(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }) == 1 && test.Opened.Count == 0, "an in-flight error report blocks self-update and suppresses duplicate report sends");
                test.Http.ReleaseDelayedSend();
                // A single release completes both tasks; the first is awaited before the
                // duplicate.
                Complete(test, first, "held automatic report completion"); Complete(test, duplicate, "duplicate automatic report completion");
                assert(test.Http.Requests.Count(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }) == 1 && test.State().TicketId == "SUP-12345" && test.State().Draft == Draft && test.Launcher.CanInstallSelfUpdate, "delayed report saves the new ticket before releasing its gate and sends no extra POST");
            }
        }

        /// <summary>
        /// A manual chat send is held, then an automatic report starts. The report must wait until
        /// the manual send finishes, and both must go out in order through one sender.
        /// </summary>
        private static void ManualSendRace(string folder, Action<bool, string> assert)
        {
            using (var test = new Fixture(folder, "manual-report-race", true, true))
            {
                test.Http.SendCreated = false;
                test.Chat(delegate(Window dialog) {
                    // Waiting for the history GET makes sure the dialog has finished loading
                    // before text is typed into it.
                    WaitFor(delegate { return test.Http.Requests.Any(delegate(SupportChatTests.RequestRecord request) { return request.Method == "GET"; }); }, "manual-report initial history");
                    ((TextBox)dialog.FindName("SupportMessageInput")).Text = "Обычный вопрос перед отчётом"; test.Http.DelayNextSend = true;
                    // DelayNextSend was set just before this call, so the manual send is the POST
                    // that gets held.
                    Task manual = test.Launcher.SendSupportAsync();
                    WaitFor(delegate { return test.Http.DelayedSend != null; }, "held manual support POST");
                    Task report = test.Launcher.ShowUpdaterErrorAsync(FixtureError(), "Скачивание клиента", null);
                    assert(!report.IsCompleted && test.Http.Requests.Count(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }) == 1 && !test.Launcher.CanInstallSelfUpdate, "automatic error report waits for an existing manual support send and keeps self-update blocked");
                    test.Http.ReleaseDelayedSend(); Complete(test, manual, "held manual support send completion"); Complete(test, report, "serialized automatic report completion");
                    var posts = test.Http.Requests.Where(delegate(SupportChatTests.RequestRecord request) { return request.Method == "POST"; }).ToArray();
                    // posts[0] must be the manual question and posts[1] the report. The empty
                    // draft shows the report did not restore text that had already been sent.
                    assert(posts.Length == 2 && (string)Storage.Json().Deserialize<Dictionary<string, object>>(posts[0].Body)["message"] == "Обычный вопрос перед отчётом" && ((string)Storage.Json().Deserialize<Dictionary<string, object>>(posts[1].Body)["message"]).StartsWith("У пользователя ошибка (") && test.State().Draft == "", "manual question and automatic report share one serialized sender without restoring an already sent draft");
                });
                // Checked after Chat returns, when the support dialog is already closed.
                assert(test.Launcher.CanInstallSelfUpdate, "self-update becomes available after both serialized sends finish and the support window closes");
            }
        }

        private static void ReportLimit(Action<bool, string> assert)
        {
            // Builds a report for a 12000-character message without any fixture, then checks the
            // 2000-character bound, the prefix and the three-part version.
            string report = Launcher.BuildErrorReport(new IOException(new string('ж', 12000), new Win32Exception(145)), "Скачивание клиента");
            assert(report.Length <= 2000 && report.StartsWith("У пользователя ошибка (") && report.Contains(SelfUpdateService.CurrentVersion.ToString(3)), "a long exception stays within the support API's 2000-character message limit and retains its report identity");
        }

        private static object Field(Launcher launcher, string name)
        {
            // With a wrong name, GetField returns null and GetValue throws NullReferenceException.
            return typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
        }

        private static void Invoke(Launcher launcher, string name, params object[] arguments)
        {
            // Any exception thrown by the invoked method arrives wrapped in
            // TargetInvocationException.
            typeof(Launcher).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, arguments);
        }

        private static void Complete(Fixture fixture, Task task, string context)
        {
            // Pumps the dispatcher until the task finishes. GetResult then rethrows its exception
            // directly rather than as an AggregateException.
            WaitFor(delegate { return task.IsCompleted; }, context);
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns at once if the condition already holds. Otherwise it runs a nested dispatcher
        /// frame so UI work and async continuations keep going, polling every 10 ms for at most 5
        /// seconds, which is about 500 checks.
        /// </summary>
        private static void WaitFor(Func<bool> done, string context)
        {
            if (done()) return;
            var frame = new DispatcherFrame(); DateTime started = DateTime.UtcNow;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            // The timer is stopped before the frame is released, so no tick runs after PushFrame
            // returns.
            timer.Tick += delegate { if (done() || DateTime.UtcNow - started > TimeSpan.FromSeconds(5)) { timer.Stop(); frame.Continue = false; } };
            timer.Start(); Dispatcher.PushFrame(frame);
            // A final check decides the outcome, so a condition that turns true on the last tick
            // still passes.
            if (!done()) throw new TimeoutException("Error-report fixture did not finish: " + context);
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each child before its descendants. It is
        /// lazy, so it sees the tree as it is at enumeration time.
        /// </summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                yield return child;
                foreach (DependencyObject descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// One call to OpenErrorSupport: the text shown and whether it was shown as an error.
        /// </summary>
        private sealed class OpenRecord
        {
            internal string Text;
            internal bool Error;
        }

        /// <summary>
        /// Per-scenario launcher environment. It owns the profile files, the launcher window and
        /// the recorded HTTP client, and disposing it closes the window and disposes the client.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            internal readonly Storage Store;
            internal readonly Launcher Launcher;
            internal readonly SupportChatTests.Fixture Http;
            internal readonly List<OpenRecord> Opened;
            internal readonly List<SupportChatMessage> Notifications;
            internal readonly byte[] AccountBytes;

            /// <summary>
            /// existingTicket chooses between a stored ticket and an empty one. persistInitial
            /// false leaves no support-chat.dat, so the launcher has to create a new session.
            /// </summary>
            internal Fixture(string folder, string name, bool existingTicket, bool persistInitial = true)
            {
                Http = new SupportChatTests.Fixture(); Opened = new List<OpenRecord>(); Notifications = new List<SupportChatMessage>();
                string root = Path.Combine(folder, name); Directory.CreateDirectory(root);
                Store = new Storage(Path.Combine(root, "profile")); Directory.CreateDirectory(Store.Folder);
                string client = Path.Combine(root, "client"); Directory.CreateDirectory(client);
                string manifestPath = Path.Combine(root, "manifest.json");
                // The manifest lists no files, so nothing needs downloading.
                File.WriteAllText(manifestPath, Storage.Json().Serialize(new Manifest { version = "error-report-fixture", files = new List<ManifestFile>() }));
                File.WriteAllText(Path.Combine(Store.Folder, "settings.json"), Storage.Json().Serialize(new { clientExe = "system/l2.exe", manifest = manifestPath, language = "ru", realmListAddress = "error-report-fixture" }));
                Store.SaveAccounts(new List<Account> { new Account { Id = "error-report-fixture", Label = "Fixture account", Login = "fixture_report_login", Password = Password } });
                // Captured right after saving, so later checks can prove the vault file never
                // changed.
                AccountBytes = File.ReadAllBytes(Path.Combine(Store.Folder, "accounts.dat"));
                var initial = new SupportChatState { SessionId = "11111111-1111-4111-8111-111111111111", TicketId = existingTicket ? "SUP-12345" : "", Draft = Draft, Name = "Fixture player", Telegram = "@fixture_player" };
                // Without this save the profile has no support state at all, which FreshSession
                // and PersistFailure depend on.
                if (persistInitial) new SupportChatStorage(Store.Folder).Save(initial);
                Launcher = new Launcher(Store, false, client, false, true);
                // Reporting the version as current keeps self-update checks out of the scenarios.
                Launcher.VersionCheck = delegate { return Task.FromResult(UpdateAvailability.Current); };
                Launcher.CreateSupportClient = delegate { return Http.Client; };
                Launcher.ConfirmErrorReport = delegate { return true; };
                Launcher.OpenErrorSupport = delegate(string text, bool error) { Opened.Add(new OpenRecord { Text = text, Error = error }); };
                Launcher.SupportNotification = Notifications.Add;
                // A DispatcherSynchronizationContext on this thread makes awaits started by the
                // test resume on the window's dispatcher, which WaitFor pumps.
                Window window = Launcher.Window; SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(window.Dispatcher));
                // The window is shown far off-screen without activation, so owned dialogs and
                // FindName lookups work without taking focus.
                window.WindowStartupLocation = WindowStartupLocation.Manual; window.Left = -12000; window.Top = -12000; window.ShowActivated = false; window.Show();
            }

            /// <summary>
            /// Loads from disk on every call, so assertions see persisted state.
            /// </summary>
            internal SupportChatState State() { return new SupportChatStorage(Store.Folder).Load(); }

            /// <summary>
            /// The queued action runs at ApplicationIdle after the click opens the dialog. It finds
            /// the single owned window, runs the body and always closes the dialog. Rethrowing
            /// afterwards relies on the click not returning until that dialog closes.
            /// </summary>
            internal void Chat(Action<Window> action)
            {
                Exception failure = null;
                Launcher.Window.Dispatcher.BeginInvoke(new Action(delegate {
                    Window dialog = Launcher.Window.OwnedWindows.Cast<Window>().Single();
                    try { action(dialog); } catch (Exception ex) { failure = ex; } finally { dialog.Close(); }
                }), DispatcherPriority.ApplicationIdle);
                ((Button)Launcher.Window.FindName("SupportButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (failure != null) throw failure;
            }

            /// <summary>
            /// Closes the window first, then disposes the recorded HTTP client.
            /// </summary>
            public void Dispose() { Launcher.Window.Close(); Http.Http.Dispose(); }
        }
    }
}
