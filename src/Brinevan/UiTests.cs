using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brinevan
{
    /// <summary>The WPF checks of --ui-test; they need Windows with .NET Framework.</summary>
    internal static class UiTests
    {
        internal static void Run(string output)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "ui-fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var checks = new List<string>();
            Action<bool, string> assert = delegate(bool ok, string name) { if (!ok) throw new Exception("UI FAIL: " + name); checks.Add("PASS: " + name); };
            DownloadProgressAnimationTests.Run(folder, assert);
            WindowChecks(folder, assert);
            File.WriteAllLines(output, checks.Concat(new[] { "ALL " + checks.Count + " UI CHECKS PASSED" }));
        }

        /// <summary>Pumps the window's dispatcher until the condition holds; TimeoutException after 10 s.</summary>
        internal static void WaitFor(Window window, Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
                var frame = new DispatcherFrame();
                new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Background,
                    delegate(object s, EventArgs e) { ((DispatcherTimer)s).Stop(); frame.Continue = false; }, window.Dispatcher);
                Dispatcher.PushFrame(frame);
            }
        }

        static Launcher Open(string folder, string name, byte[] vault)
        {
            var storage = new Storage(Path.Combine(folder, name, "profile"));
            string client = Path.Combine(folder, name, "client");
            Directory.CreateDirectory(storage.Folder); Directory.CreateDirectory(client);
            string manifest = Path.Combine(client, "manifest.json");
            // A local manifest keeps the launcher off the network.
            File.WriteAllText(manifest, "{\"version\":\"ui\",\"files\":[]}");
            File.WriteAllText(Path.Combine(storage.Folder, "settings.json"), Storage.Json().Serialize(new Settings { ManifestSource = manifest }));
            if (vault != null) File.WriteAllBytes(Path.Combine(storage.Folder, "accounts.dat"), vault);
            return new Launcher(storage, false, client, false, false);
        }

        static void WindowChecks(string folder, Action<bool, string> assert)
        {
            // Bytes another Windows user encrypted cannot be read here. The window is not shown:
            // its notice would wait for a click.
            Launcher locked = Open(folder, "locked-vault", new byte[] { 1, 2, 3 });
            assert(!((Button)locked.Window.FindName("AddAccount")).IsEnabled && ((StackPanel)locked.Window.FindName("Accounts")).Children.Count == 0,
                "an unreadable account vault opens with no accounts and blocks adding one");
            locked.Window.Close();

            Launcher launcher = Open(folder, "window", null);
            Window window = launcher.Window;
            window.WindowStartupLocation = WindowStartupLocation.Manual; window.Left = -12000; window.Top = -12000; window.ShowActivated = false;
            MethodInfo setBusy = typeof(Launcher).GetMethod("SetBusy", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                window.Show();
                string names = "AccountCountBadge CommunityUnreadBadge DownloadProgressFill DownloadProgressShine TelegramUnreadBadge AddAccount CheckFiles ClientSelector CloseSettings CommunityButton LanguageButton Play RepairClientAction SettingsTop SupportButton TelegramButton Admin Details Settings DownloadProgressTrack ClientSelectorIcon BackgroundVideo HeroVideo UpdateActionsMenu Progress Accounts EmptyAccounts Ue5ClientInfo ServerStateDot AccountCount AccountHeading ClientSelectorTitle CommunityUnreadCount FooterStatus Percent PlayDetail ServerState StatusDetail StatusTitle TelegramUnreadCount UpdateMenuToggle";
                assert(names.Split(' ').All(delegate(string name) { return window.FindName(name) != null; }),
                    "the window holds every element the launcher looks up by name");
                var heading = (TextBlock)window.FindName("AccountHeading");
                RoutedEventArgs click = new RoutedEventArgs(Button.ClickEvent);
                ((Button)window.FindName("LanguageButton")).RaiseEvent(click);
                assert(Locale.Language == "en" && heading.Text == "My accounts" && ((Button)window.FindName("CheckFiles")).Content as string == "Check files" &&
                    new Storage(Path.Combine(folder, "window", "profile")).LoadSettings().UiLanguage == "en",
                    "the language button shows the window in English and saves the choice");
                ((Button)window.FindName("LanguageButton")).RaiseEvent(click);
                assert(Locale.Language == "ru" && heading.Text == "Мои аккаунты", "pressing it again returns to Russian");
                assert(Launcher.IsAdminShortcut(Key.Q, ModifierKeys.Alt | ModifierKeys.Shift) &&
                    !Launcher.IsAdminShortcut(Key.Q, ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Control),
                    "only Alt+Shift+Q opens the admin panel");
                setBusy.Invoke(launcher, new object[] { true });
                window.Close();
                assert(window.IsVisible && (bool)typeof(Launcher).GetField("closeRequested", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(launcher),
                    "closing during an update keeps the window open and asks the update to close it");
            }
            finally
            {
                setBusy.Invoke(launcher, new object[] { false });
                window.Close();
                Locale.Language = "ru";
            }
        }
    }
}
