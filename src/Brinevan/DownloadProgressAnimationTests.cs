/*
 * Starts a real Launcher window against a manifest listing no files and checks that the download
 * bar's fill and light sweep animate, settle and stop in step with reported progress and window
 * visibility. Setup writes the manifest plus a settings.json whose ManifestSource points at it,
 * then reaches the private SetBusy through reflection to switch the busy state the sweep follows.
 * The window is shown off-screen so WPF runs layout and animation clocks, and each step pairs a
 * SetStatus call or window change with assertions on the Progress value, percent text, fill width
 * and remaining animation clocks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brinevan;

namespace Brinevan
{
    /// <summary>Runs a full launcher against a disposable manifest and live clocks.</summary>
    internal static class DownloadProgressAnimationTests
    {
        /// <summary>
        /// folder is a scratch directory; the client root and profile folders are created beneath
        /// it and are not removed here.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            // Captured so the finally block can put Locale.Language back for whatever runs
            // afterwards.
            string originalLanguage = Locale.Language;
            string root = Path.Combine(folder, "progress-animation-client");
            Directory.CreateDirectory(root);
            string manifest = Path.Combine(root, "manifest.json");
            // An empty files list gives the launcher a valid manifest with nothing to fetch, so
            // every percentage shown later comes only from the test's own SetStatus calls.
            File.WriteAllText(manifest, "{\"version\":\"animation-fixture\",\"files\":[]}");
            Storage storage = new Storage(Path.Combine(folder, "progress-animation-profile"));
            Directory.CreateDirectory(storage.Folder);
            File.WriteAllText(Path.Combine(storage.Folder, "settings.json"),
                Storage.Json().Serialize(new Settings { ManifestSource = manifest }));

            Launcher launcher = new Launcher(storage, false, root, false, true);
            Window window = launcher.Window;
            ProgressBar progress = (ProgressBar)window.FindName("Progress");
            TextBlock percent = (TextBlock)window.FindName("Percent");
            Grid track = (Grid)window.FindName("DownloadProgressTrack");
            Border fill = (Border)window.FindName("DownloadProgressFill");
            Border shine = (Border)window.FindName("DownloadProgressShine");
            TranslateTransform transform = (TranslateTransform)shine.RenderTransform;
            // SetBusy is non-public and found by name, so renaming it or changing its single bool
            // parameter breaks Invoke at run time rather than at compile time.
            MethodInfo setBusy = typeof(Launcher).GetMethod("SetBusy",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Action<bool> setDownloadRunning = delegate(bool value)
            {
                setBusy.Invoke(launcher, new object[] { value });
            };

            // Keep the native window outside the visible screen while still
            // giving WPF a real visual tree, size, focus target and tick clocks.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // -12000 on both axes puts the window far outside a normal desktop while it still
            // counts as shown.
            window.Left = -12000;
            window.Top = -12000;
            window.ShowActivated = false;
            try
            {
                window.Show();
                window.UpdateLayout();
                // The numeric ProgressBar must stay collapsed yet keep its value, because later
                // assertions read progress.Value as the reported percentage.
                assert(track.ActualWidth > 0 && track.IsVisible &&
                    progress.Visibility == Visibility.Collapsed,
                    "animated progress is visible while the numeric Progress control remains available without a second bar");

                setDownloadRunning(true);
                launcher.SetStatus("Загрузка", "Локальная проверка анимации", 37, null);
                // Expected fill width in pixels; a 400-pixel track at 37 % gives 148.
                double target = track.ActualWidth * 0.37;
                // The synchronous update path must expose the real value before
                // the storyboard reaches WPF's render loop.
                assert(progress.Value == 37 && percent.Text == "37%",
                    "the reported percentage updates immediately without waiting for the visual fill animation");
                try
                {
                    // Waits for a width strictly between 1 pixel and the target, a frame that only
                    // exists if the fill is animated rather than set in one step.
                    UiTests.WaitFor(window, delegate
                    {
                        return fill.Width > 1 && fill.Width < target - 0.1;
                    });
                }
                catch (TimeoutException error)
                {
                    // Rewraps the timeout with the current value, width, target, visibility,
                    // window state and animation flag, so a failure shows where the fill stalled.
                    throw new TimeoutException(string.Format(
                        "No intermediate progress frame: value={0}, fill={1}, target={2}, visible={3}, state={4}, animated={5}.",
                        progress.Value, fill.Width, target, window.IsVisible,
                        window.WindowState, fill.HasAnimatedProperties), error);
                }
                assert(fill.Width < target,
                    "download progress passes through an intermediate fill width instead of changing in one step");
                UiTests.WaitFor(window, delegate
                {
                    return Math.Abs(fill.Width - target) < 0.1;
                });
                assert(progress.Value == 37 && Math.Abs(fill.Width - target) < 0.1,
                    "smooth fill settles at the real reported percentage without inventing progress");
                // Samples the sweep offset, then waits for it to move more than one pixel as proof
                // its clock is running.
                double shinePosition = transform.X;
                UiTests.WaitFor(window, delegate
                {
                    return Math.Abs(transform.X - shinePosition) > 1;
                });
                assert(shine.Opacity > 0 && transform.HasAnimatedProperties,
                    "the light sweep moves while a download is active");

                shinePosition = transform.X;
                // Two reports in a row with no wait between them; restarting the sweep would move
                // X back by more than the 1-pixel tolerance.
                launcher.SetStatus("Загрузка", "Следующий файл", 63, null);
                launcher.SetStatus("Загрузка", "Следующий файл", 64, null);
                assert(progress.Value == 64 &&
                    Math.Abs(transform.X - shinePosition) < 1,
                    "successive progress reports preserve the moving sweep instead of restarting it");

                // Reaching 100 and then clearing busy must leave the fill at exactly the full
                // track width with no clocks attached, not at a mid-animation width.
                launcher.SetStatus("Загрузка завершена", "Файлы проверены", 100, null);
                setDownloadRunning(false);
                assert(progress.Value == 100 &&
                    Math.Abs(fill.Width - track.ActualWidth) < 0.1 &&
                    shine.Opacity == 0 && !transform.HasAnimatedProperties &&
                    !fill.HasAnimatedProperties,
                    "completion fills the bar and removes active animation clocks");

                setDownloadRunning(true);
                launcher.SetStatus("Загрузка", "Проверка отмены", 45, null);
                // The drop from 45 to 0 stands for a paused download; the fill must read exactly 0
                // at once, so the running interpolation has to be stopped rather than left to
                // finish.
                launcher.SetStatus("Загрузка приостановлена",
                    "Загруженные файлы сохранены", 0, null);
                setDownloadRunning(false);
                assert(progress.Value == 0 && fill.Width == 0 && shine.Opacity == 0 &&
                    !transform.HasAnimatedProperties && !fill.HasAnimatedProperties,
                    "cancellation stops both the sweep and fill interpolation at the actual final value");

                // Resume from the preserved value and verify that the cause of
                // stopping is visibility, not the existing 45% download state.
                setDownloadRunning(true);
                launcher.SetStatus("Загрузка", "Проверка сворачивания", 45, null);
                // Minimizing while busy must stop both clocks immediately, with no wait, while the
                // value stays at 45.
                window.WindowState = WindowState.Minimized;
                assert(progress.Value == 45 && shine.Opacity == 0 &&
                    !transform.HasAnimatedProperties && !fill.HasAnimatedProperties,
                    "minimizing preserves download progress while stopping invisible animations");
                window.WindowState = WindowState.Normal;
                window.UpdateLayout();
                // After restoring, the sweep must return and the fill must reach 45 % of the track
                // width again.
                UiTests.WaitFor(window, delegate
                {
                    return shine.Opacity > 0 &&
                        Math.Abs(fill.Width - track.ActualWidth * 0.45) < 0.1;
                });
                assert(progress.Value == 45 && transform.HasAnimatedProperties,
                    "restoring resumes the sweep at the current progress while the download remains active");

                double widthBeforeResize = track.ActualWidth;
                // Shrinking to MinWidth and running layout must recompute the fill as 45 % of the
                // narrower track with no wait for an animation.
                window.Width = window.MinWidth;
                window.UpdateLayout();
                assert(track.ActualWidth < widthBeforeResize &&
                    Math.Abs(fill.Width - track.ActualWidth * 0.45) < 0.1 &&
                    progress.Value == 45,
                    "resizing recalculates the fill proportion without changing the downloaded percentage");

                // Busy is still set here, so the stopped clocks can only come from the window
                // being hidden.
                window.Hide();
                assert(shine.Opacity == 0 && !transform.HasAnimatedProperties &&
                    !fill.HasAnimatedProperties,
                    "hiding the launcher stops animations even if the download is still active");
                window.Show();
                window.UpdateLayout();
                assert(progress.Value == 45 && shine.Opacity > 0 &&
                    transform.HasAnimatedProperties,
                    "showing the launcher resumes the existing download indicator");
            }
            finally
            {
                // Runs even after a failed assertion or a timeout, so busy is cleared before the
                // window closes.
                setDownloadRunning(false);
                window.Close();
                Locale.Language = originalLanguage;
            }
        }
    }
}
