using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Brinevan
{
    /// <summary>
    /// The start of TalroNo.exe. Main names no WPF type, so every mode but the window and the WPF
    /// checks runs where WPF is missing.
    /// </summary>
    internal static class Program
    {
        /// <summary>The folder TalroNo.exe runs from.</summary>
        internal static string CurrentDirectory
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)); }
        }

        /// <summary>An embedded resource by its file name.</summary>
        internal static Stream Resource(string name)
        {
            Stream stream = typeof(Program).Assembly.GetManifestResourceStream(name);
            if (stream == null) throw new FileNotFoundException("Missing embedded resource.", name);
            return stream;
        }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0) return StartWindow();
            try
            {
                switch (args[0])
                {
                    case "--self-test": SelfTests.Run(args[1]); return 0;
                    case "--ui-test": return RunUiTests(args[1]);
                    case "--error-report-test": return RunErrorReportTests(args[1]);
                    case "--github-live": GitHubTests.Live(args[1]); return 0;
                    case "--probe": return SelfHostedProbe.Run(args[1], int.Parse(args[2]));
                    case "--server-admin-probe": return ServerAdminProbe.Run(args[1], args[2], args[3]);
                    case "--render": return Render(args[1]);
                    case "--recover": Console.WriteLine(new ServerPublisher(args.Length > 1 ? args[1] : CurrentDirectory).Command("recover", System.Threading.CancellationToken.None).Trim()); return 0;
                    case SelfUpdateInstall.Mode: return SelfUpdateInstall.Run(args[1]);
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            Console.Error.WriteLine("Unknown mode: " + args[0]);
            return 1;
        }

        // The WPF modes live in their own methods: the runtime loads WPF only when one of them
        // is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int StartWindow()
        {
            // The application ends when the launcher window closes; the Launcher adds the styles.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            return app.Run(CreateLauncher().Window);
        }

        /// <summary>
        /// The launcher on the player's profile (settings, encrypted accounts, caches) in the
        /// per-user local data folder, and on the client folder TalroNo.exe runs from.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Launcher CreateLauncher()
        {
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroNo");
            Directory.CreateDirectory(profile);
            return new Launcher(new Storage(profile), true, CurrentDirectory, true, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunUiTests(string output)
        {
            UiTests.Run(output);
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunErrorReportTests(string output)
        {
            ErrorReportingTests.RunStandalone(output);
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Render(string output)
        {
            // The window is never shown, so nothing that waits for it to load starts.
            CreateLauncher().Render(output);
            return 0;
        }
    }
}
