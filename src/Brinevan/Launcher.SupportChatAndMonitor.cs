using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        internal async Task PollSupportAsync()
        {
            // Overlapping polls are skipped rather than queued, so a caller may get back without
            // fresh history.
            if (switchingClient || supportState == null || supportPolling || supportClosed)
            {
                return;
            }

            supportPolling = true;
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            // This publishes the running poll so other code can await it. The finally block always
            // completes it, including on early return or failure.
            supportPollCompletion = completion;
            try
            {
                try
                {
                    string ticketId = supportState.TicketId;
                    SupportChatHistory history = await supportClient.ReadHistoryAsync(supportState.SessionId, ticketId, supportCancellation.Token);
                    // The ticket id is captured before the await. If a send switched the ticket
                    // meanwhile, this history belongs to the old ticket and is dropped.
                    if (supportClosed || ticketId != supportState.TicketId)
                    {
                        return;
                    }

                    List<SupportChatMessage> fresh = supportCursor.Observe(history);
                    supportState.TicketId = history.TicketId;
                    supportStorage.Save(supportState);
                    RenderSupportHistory(history);
                    // An active, non-minimized chat window counts as reading. Otherwise only the
                    // newest fresh message raises a notification.
                    if (supportWindow != null && supportWindow.IsActive && Window.WindowState != WindowState.Minimized)
                    {
                        MarkSupportRead();
                    }
                    else if (fresh.Count > 0)
                    {
                        SupportNotification(fresh.Last());
                        // Acknowledging after the notification keeps the same messages from
                        // alerting again on the next poll.
                        supportCursor.Acknowledge(fresh.Select(m => m.Id));
                        supportStorage.Save(supportState);
                    }

                    UpdateSupportBadge();
                    // While a send is in flight, its own status text is left in place.
                    if (!supportSending)
                    {
                        SupportStatus(Locale.T("Support ответит здесь. Пароль указывать не нужно."), false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancel from supportCancellation means the chat is shutting down and stays
                    // silent. Any other cancel is treated as a failed refresh.
                    if (!supportCancellation.IsCancellationRequested)
                    {
                        SupportStatus(Locale.T("Не удалось обновить чат. Повторим подключение автоматически."), true);
                    }
                }
                catch
                {
                    if (!supportClosed)
                    {
                        SupportStatus(Locale.T("Не удалось обновить чат. Повторим подключение автоматически."), true);
                    }
                }
            }
            finally
            {
                supportPolling = false;
                supportPollCompletion = null;
                completion.SetResult(true);
            }
        }

        private async void LoadSupportPreview(string url, Image preview, TextBlock fallback, StackPanel messages, CancellationToken token, bool atEnd)
        {
            try
            {
                byte[] data = await supportClient.ReadImageAsync(url, token);
                // A rebuilt message panel replaces supportMessages, so a preview for the old panel
                // is discarded.
                if (token.IsCancellationRequested || messages != supportMessages)
                {
                    return;
                }

                preview.Source = DecodeSupportImage(data, 400);
                preview.Visibility = Visibility.Visible;
                fallback.Visibility = Visibility.Collapsed;
                if (atEnd)
                {
                    ScrollViewer scroll = supportScroll;
                    // Loaded priority lets layout include the image height before scrolling.
                    // Conditions are checked again because they may change while queued.
                    await scroll.Dispatcher.InvokeAsync(() =>
                    {
                        if (!token.IsCancellationRequested && messages == supportMessages)
                        {
                            scroll.ScrollToEnd();
                        }
                    }, DispatcherPriority.Loaded);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                if (!token.IsCancellationRequested && messages == supportMessages)
                {
                    fallback.Text = Locale.T("Не удалось показать превью. Откройте изображение по ссылке.");
                }
            }
        }

        private async Task SendSupportInputAsync()
        {
            if (supportSending || supportInput == null)
            {
                return;
            }

            string message = supportInput.Text.Trim();
            if (message.Length == 0 && supportAttachment == null)
            {
                SupportStatus(Locale.T("Введите сообщение или прикрепите изображение."), true);
                return;
            }

            SaveSupportComposer();
            // The input box is captured so the draft is cleared only if the same box is still
            // shown after sending.
            TextBox sendingInput = supportInput;
            SupportStatus(Locale.T("Отправляем сообщение…"), false);
            try
            {
                await SendSupportMessageAsync(message, supportAttachment, sendingInput, true);
                SupportStatus(Locale.T("Сообщение отправлено."), false);
            }
            catch (OperationCanceledException)
            {
                if (!supportCancellation.IsCancellationRequested)
                {
                    // The request may have reached the server, so the player is told to check the
                    // history before resending.
                    SupportStatus(Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой."), true);
                }
            }
            catch (Exception exception)
            {
                SupportStatus(SupportError(exception), true);
            }
        }

        private async Task SendSupportTextAsync(string message)
        {
            InitializeSupportChat();
            SaveSupportComposer();
            await SendSupportMessageAsync(message, null, null, false);
        }

        private async Task SendSupportMessageAsync(string message, SupportChatAttachment attachment, TextBox sendingInput, bool clearDraft)
        {
            // Sends are serialized. The try block starts only after the gate is held, so a
            // cancelled wait never releases it.
            await supportSendGate.WaitAsync(supportCancellation.Token);
            supportSending = true;
            UpdateSupportSendEnabled();
            try
            {
                // With no ticket yet, the cursor is reset against an empty history before a new
                // ticket is created.
                if (string.IsNullOrEmpty(supportState.TicketId))
                {
                    supportCursor.Observe(new SupportChatHistory
                    {
                        TicketId = "",
                        Messages = new List<SupportChatMessage>()
                    });
                }

                supportStorage.Save(supportState);
                SupportChatSendResult result = await supportClient.SendAsync(new SupportChatSendRequest
                {
                    SessionId = supportState.SessionId,
                    TicketId = supportState.TicketId,
                    Message = message,
                    Name = supportState.Name,
                    Telegram = supportState.Telegram,
                    Locale = Locale.Language,
                    Attachment = attachment
                }, supportCancellation.Token);
                supportState.TicketId = result.TicketId;
                if (result.Created)
                {
                    // A newly created ticket restarts the cursor on its id.
                    supportCursor.Observe(new SupportChatHistory
                    {
                        TicketId = result.TicketId
                    });
                }

                if (clearDraft)
                {
                    supportState.Draft = "";
                }

                supportStorage.Save(supportState);
                supportTimer.Start();
                if (clearDraft && supportInput == sendingInput)
                {
                    supportInput.Clear();
                    SetSupportAttachment(null);
                }

                // The poll runs while supportSending is still true, so the sent-status message is
                // not overwritten.
                await PollSupportAsync();
            }
            finally
            {
                supportSending = false;
                supportSendGate.Release();
                // The window may have been closed during the send.
                if (supportWindow != null)
                {
                    UpdateSupportSendEnabled();
                }
            }
        }

        private async void UpdateFromActions()
        {
            CloseUpdateActions();
            await StartUpdate(true);
        }

        private async Task StopBackgroundWorkAsync()
        {
            StopVersionCheck();
            StopSelfUpdate();
            await Task.WhenAll(profileCheckTasks.ToArray());
        }

        private async Task CleanupVoiceStateAsync()
        {
            if (closed || switchingClient)
            {
                return;
            }

            TaskCompletionSource<bool> check = BeginProfileCheck();
            // The folder is captured before the background run, so a change to clientFolder cannot
            // redirect cleanup midway.
            string cleanupRoot = clientFolder;
            try
            {
                await Task.Run(() => VoiceUiStateCleanup.Run(cleanupRoot, null));
                await RefreshVersionAsync();
            }
            finally
            {
                EndProfileCheck(check);
            }
        }

        private async void VersionTimerTick(object sender, EventArgs e)
        {
            await RunVersionMonitorAsync();
        }

        private async void StartVersionMonitor()
        {
            versionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5d)
            };
            versionTimer.Tick += VersionTimerTick;
            versionTimer.Start();
            // The first check runs at once instead of after the five-minute interval.
            await RunVersionMonitorAsync();
        }
    }
}
