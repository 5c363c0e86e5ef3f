/*
 * Sets up a looping background video that plays only while the launcher window is visible, not
 * minimized and active. On first load the video is downloaded once into the storage folder, and
 * later runs reuse that file. The media events and the window events share one `opened` flag, so
 * window changes before the media opens, or after it fails or the window closes, do nothing. Any
 * failure hides the video by setting its opacity to zero rather than removing it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalroNo;
using HttpClient = System.Net.Http.HttpClient;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        private void ConfigureBackgroundVideo()
        {
            var video = Find<MediaElement>("BackgroundVideo");
            // Set by MediaOpened and cleared on failure or window close, so playback does nothing
            // until the media is actually ready.
            var opened = false;
            Action playback = () =>
            {
                if (!opened) return;
                if (Window.IsVisible && Window.WindowState != WindowState.Minimized && Window.IsActive) video.Play();
                else video.Pause();
            };
            video.MediaOpened += (s, e) => { opened = true; video.Opacity = 1; playback(); };
            // Rewinding and re-running playback loops the video, but only if the window still
            // allows playing.
            video.MediaEnded += (s, e) => { video.Position = TimeSpan.Zero; playback(); };
            video.MediaFailed += (s, e) => { opened = false; video.Opacity = 0; video.Close(); };
            Window.IsVisibleChanged += (s, e) => playback();
            Window.StateChanged += (s, e) => playback();
            Window.Activated += (s, e) => playback();
            Window.Deactivated += (s, e) => playback();
            Window.Closed += (s, e) => { opened = false; video.Close(); };
            // Runs after the window has loaded, so the download never holds up showing the window.
            Window.Loaded += async (s, e) =>
            {
                try
                {
                    var directory = Path.Combine(storage.Folder, "media");
                    Directory.CreateDirectory(directory);
                    var file = Path.Combine(directory, "l2chill-bg1.mp4");
                    if (!File.Exists(file))
                    {
                        // The download goes to a ".part" file that is renamed only after a full
                        // copy, so an interrupted download never leaves a file that the
                        // File.Exists check would accept.
                        var partial = file + ".part";
                        using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                        using (var response = await client.GetAsync(BannerVideoUrl, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // A non-success status throws here and lands in the catch, which hides
                            // the video.
                            response.EnsureSuccessStatusCode();
                            using (var source = await response.Content.ReadAsStreamAsync())
                            using (var target = File.Create(partial)) await source.CopyToAsync(target);
                        }
                        File.Move(partial, file);
                    }
                    video.Visibility = Visibility.Visible;
                    // Setting Source leads to MediaOpened or MediaFailed, and those handlers set
                    // opacity and the play or pause state.
                    video.Source = new Uri(file, UriKind.Absolute);
                    video.Play();
                }
                catch (Exception) { video.Opacity = 0; }
            };
        }
    }
}
