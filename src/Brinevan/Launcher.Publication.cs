using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalroNo;
using WinForms = System.Windows.Forms;

namespace Brinevan
{
    /// <summary>What the GitHub publication dialogs need from the window.</summary>
    public sealed partial class Launcher
    {
        /// <summary>Whether the client folder is the root of a ready UE5 client (LegacyProd.exe in it).</summary>
        sealed class ClientLayoutInspection
        {
            internal bool CanPublishUpdates;
        }

        /// <summary>The folder publications come from: the saved one, else the client folder.</summary>
        string ownerFolder { get { return string.IsNullOrEmpty(settings.PublicationFolder) ? clientFolder : settings.PublicationFolder; } }

        /// <summary>Null while the client folder is missing: the main screen reports that error.</summary>
        ClientLayoutInspection clientLayoutInspection
        {
            get
            {
                if (string.IsNullOrEmpty(clientFolder) || !Directory.Exists(clientFolder)) return null;
                return new ClientLayoutInspection { CanPublishUpdates = File.Exists(Path.Combine(clientFolder, "LegacyProd.exe")) };
            }
        }

        /// <summary>The updater EXE that "publish this updater" sends.</summary>
        string UpdaterSelfExecutable { get { return SelfUpdateInstall.Executable; } }

        /// <summary>A folder picked by the user, or null when the picker is closed.</summary>
        string ChooseFolder(string title)
        {
            using (WinForms.FolderBrowserDialog select = new WinForms.FolderBrowserDialog { Description = title, ShowNewFolderButton = false,
                SelectedPath = ownerFolder ?? "" })
                return select.ShowDialog() == WinForms.DialogResult.OK ? select.SelectedPath : null;
        }

        /// <summary>
        /// Shows the publication's mode and progress: null starts it, then files hashed and
        /// bundles uploaded move the bar past the first 20 %, which the deletion check uses.
        /// </summary>
        void SetPublicationProgress(TextBlock status, ReleaseProgressInfo info, string[] specificFiles, bool skipIntegrity)
        {
            ProgressBar bar = Find<ProgressBar>("Progress");
            bar.IsIndeterminate = false;
            if (info == null)
            {
                TextBlock mode = ((Panel)status.Parent).Children.OfType<TextBlock>().FirstOrDefault(block => block.Name == "PublicationMode");
                if (mode != null) mode.Text = Locale.T(specificFiles != null ? "Режим: выбранные файлы" : skipIntegrity ? "Режим: быстрое обновление по размеру и дате" : "Режим: полная проверка SHA-256");
                status.Text = Locale.T("Проверяем файлы клиента…");
                AnimateDownloadProgress(0);
                return;
            }
            AnimateDownloadProgress(info.Total == 0 ? 20 : 20 + info.Done * 80d / info.Total);
            status.Text = (info.File == null ? "" : Path.GetFileName(info.File) + " · ") + info.Done + " / " + info.Total;
        }

        /// <summary>The file being sent, as the status's tooltip; null clears it.</summary>
        void SetNativeFileProgress(TextBlock status, ReleaseProgressInfo file)
        {
            status.ToolTip = file == null ? null : file.File + " · " + file.Done + " / " + file.Total;
        }

        /// <summary>Opens the details panel with the updater's file diagnostics for a failure, if it has any.</summary>
        void ShowUpdaterFileDetails(Exception error)
        {
            UpdateService.UpdateFailureDetails details = UpdateService.FailureDetails(error);
            if (details == null) return;
            Find<TextBlock>("DetailsText").Text = Locale.T("Файл: ") + details.Path + "\n" + details.Text;
            ShowPanel("Details");
        }

        void HideUpdaterFileDetails()
        {
            if (Find<DockPanel>("Details").Visibility == Visibility.Visible) ShowPanel(null);
        }
    }
}
