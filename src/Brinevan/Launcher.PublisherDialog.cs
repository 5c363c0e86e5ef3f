using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalroNo;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        /// <summary>
        /// The selected-files and updater handlers of ShowConfigurationWindow (Launcher.Handlers). The
        /// window fills these fields with its own controls and delegates when it adds the buttons.
        /// </summary>
        sealed partial class PublisherDialog
        {
            internal Window dialog;
            internal TextBlock status, publicationMode;
            internal PasswordBox token;
            internal Button cancel;
            internal List<Control> publicationControls;
            internal Func<bool, string> readDirectory;
            internal Func<string[], bool, Task> publishFiles;
            internal Func<UpdaterConfig> read;
            internal Action<UpdaterConfig> persist;
            internal TimeSpan httpTimeout = UpdaterPublisher.DefaultTimeout;
            // The running publication belongs to the window: its cancel button, its close guard
            // and every publish button read and set the same one.
            internal Func<CancellationTokenSource> getOperation;
            internal Action<CancellationTokenSource> setOperation;

            CancellationTokenSource operation
            {
                get { return getOperation(); }
                set { setOperation(value); }
            }
        }
    }
}
