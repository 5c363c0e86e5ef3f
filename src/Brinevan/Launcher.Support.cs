/*
 * Sends support messages and error reports, turns support-chat errors into localized text, and
 * shows tray notifications for support replies. The notifications reopen the support view. Error
 * reports are de-duplicated through lastReportedSupportMessage. Images pass through a stream
 * capped at 8 MiB, which fails with the same error code the server uses for oversized images, so
 * SupportError shows one message for both cases.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        internal async Task SendSupportAsync()
        {
            // Null input is treated as empty text.
            var text = (supportInput.Text ?? "").Trim();
            var attachment = supportAttachment;
            // The Begin and Done status steps run only when the window title equals the fixed
            // launcher title. Otherwise the message is sent without them.
            if (Window.Title == "L2CHILL Launcher") Begin("Support", "Проверяем обращение в Support Chat.");
            await SendSupportMessageAsync(text, attachment, supportInput, true);
            if (Window.Title == "L2CHILL Launcher") Done("Сообщение отправлено");
        }

        internal async Task SendSupportErrorAsync(string message)
        {
            // Blank text and a repeat of the remembered message are skipped, so the same error is
            // not sent twice.
            if (string.IsNullOrWhiteSpace(message) || message == lastReportedSupportMessage) return;
            // Remembered while in flight; kept after a cancel or timeout, when delivery is unknown.
            lastReportedSupportMessage = message;
            try { await SendSupportTextAsync(message); }
            catch (Exception error) when (!(error is OperationCanceledException)) { lastReportedSupportMessage = null; throw; }
            lastReportedSupportMessage = null;
        }

        /// <summary>
        /// Known server error codes map to specific messages. An unknown code with status 503
        /// reports the service as unavailable. Everything else, including exceptions that are not
        /// SupportChatException, gets text asking the user to check history before resending,
        /// because the message may already have been delivered.
        /// </summary>
        private static string SupportError(Exception error)
        {
            var support = error as SupportChatException;
            if (support != null)
            {
                switch (support.ErrorCode)
                {
                    case "Message or image is required": return Locale.T("Введите сообщение или прикрепите изображение.");
                    case "Invalid message length": return Locale.T("Сообщение должно содержать не более 2000 символов.");
                    case "Invalid name length": return Locale.T("Логин должен содержать от 2 до 80 символов. Поле можно оставить пустым.");
                    case "Invalid telegram format": return Locale.T("Проверьте Telegram: укажите @username или оставьте поле пустым.");
                    case "Image is too large": return Locale.T("Размер изображения — до 8 МБ.");
                    case "Unsupported image format": return Locale.T("Выберите JPG, PNG, WEBP или GIF.");
                }
                if (support.StatusCode == 503) return Locale.T("Поддержка временно недоступна. Попробуйте позже.");
            }
            return Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой.");
        }


        private sealed class SupportPngStream : MemoryStream
        {
            /// <summary>
            /// 8 * 1024 * 1024 = 8,388,608 bytes.
            /// </summary>
            private const long MaxLength = 8 * 1024 * 1024;

            internal bool LimitExceeded;

            public override void Write(byte[] buffer, int offset, int count)
            {
                // end is the position after this write. For example, at Position 8,388,000 a write
                // of 1,000 bytes gives 8,389,000, which is over the cap, so the write throws
                // without writing anything.
                var end = Position + count;
                if (end > MaxLength)
                {
                    LimitExceeded = true;
                    throw new SupportChatException("Image is too large", 400);
                }
                // Capacity doubles but is clamped to MaxLength, so the cast to int cannot
                // overflow. For example, a capacity of 6 MiB with end at 6.5 MiB becomes min(8
                // MiB, max(6.5 MiB, 12 MiB)) = 8 MiB.
                if (end > Capacity) Capacity = (int)Math.Min(MaxLength, Math.Max(end, Capacity * 2L));
                base.Write(buffer, offset, count);
            }

            public override void WriteByte(byte value)
            {
                // Single bytes go through Write so the cap applies to them too.
                Write(new[] { value }, 0, 1);
            }

            public override void SetLength(long length)
            {
                if (length > MaxLength)
                {
                    LimitExceeded = true;
                    throw new SupportChatException("Image is too large", 400);
                }
                base.SetLength(length);
            }
        }

        private void NotifySupportReply(SupportChatMessage message)
        {
            // The tray icon is created on the first reply and reused for later ones.
            if (supportTray == null)
            {
                supportTray = new System.Windows.Forms.NotifyIcon { Text = "L2CHILL · Support", Visible = false };
                using (var stream = Program.Resource("l2chill-logo.png"))
                using (var bitmap = new Bitmap(stream))
                {
                    // GetHicon makes an unmanaged icon handle. The tray keeps a clone, and the
                    // handle is destroyed in finally whether or not cloning succeeds.
                    var handle = bitmap.GetHicon();
                    try
                    {
                        using (var icon = Icon.FromHandle(handle))
                            supportTray.Icon = (Icon)icon.Clone();
                    }
                    finally { DestroyIcon(handle); }
                }
                // Work is handed to the window's dispatcher before the WPF window is touched.
                supportTray.BalloonTipClicked += (s, e) => Window.Dispatcher.BeginInvoke(new Action(OpenSupportNotification));
                supportTray.DoubleClick += (s, e) => Window.Dispatcher.BeginInvoke(new Action(OpenSupportNotification));
                supportTray.Visible = true;
            }
            // Replies that carry only an image get fallback text. Text longer than 220 characters
            // is cut to 217 plus an ellipsis, and the balloon is requested for 6000 ms.
            var text = String.IsNullOrWhiteSpace(message.Text) ? Locale.T("Support отправил изображение.") : message.Text;
            supportTray.ShowBalloonTip(6000, "L2CHILL · Support", text.Length > 220 ? text.Substring(0, 217) + "…" : text, System.Windows.Forms.ToolTipIcon.Info);
        }

        internal void OpenSupportNotification()
        {
            // Does nothing once supportClosed is set.
            if (supportClosed) return;
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Show();
            Window.Activate();
            ShowSupport(null, false);
        }
    }
}
