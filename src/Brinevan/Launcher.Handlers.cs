/*
 * Handles launcher UI events: a timer-driven refresh of the server online count, a Vulkan probe
 * before the launch options are shown, routing of the Update and Play clicks, and the button
 * handlers of the publisher and settings dialogs. Async void handlers wrap awaitable tasks so UI
 * events can start them. Busy flags and cancellation sources stop operations from overlapping, and
 * each finally block releases them so the next call can run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Brinevan{
public sealed partial class Launcher{
async void RefreshServerContent(){await RefreshServerContentAsync();}
/// <summary>
/// Starts the periodic timer and then refreshes at once, so the count appears without waiting for
/// the first tick.
/// </summary>
async void StartServerContent(){serverContentTimer.Start();await RefreshServerContentAsync();}
/// <summary>
/// The checkingServerContent flag drops a call that arrives while one is still running, such as a
/// timer tick during a slow request. ApplyServerContentLanguage runs before the load to show
/// Checking and again in finally to show Current or Unavailable. Any exception, a timeout included,
/// yields Unavailable. The finally block clears the flag and the source so the next tick can run,
/// and it skips the UI once the window is closed.
/// </summary>
async Task RefreshServerContentAsync(){if(closed||checkingServerContent)return;var cancellation=new CancellationTokenSource();serverContentCancellation=cancellation;checkingServerContent=true;serverContentState=ServerContentState.Checking;ApplyServerContentLanguage();try{await LoadServerOnline(cancellation.Token);if(closed)return;serverContentState=ServerContentState.Current;}catch(Exception){if(closed)return;serverContentState=ServerContentState.Unavailable;}finally{checkingServerContent=false;serverContentCancellation=null;cancellation.Dispose();if(!closed)ApplyServerContentLanguage();}}
/// <summary>
/// Each call creates and disposes its own client with an 8-second timeout. A non-success status
/// throws at EnsureSuccessStatusCode instead of reaching the parser.
/// </summary>
static async Task<int> FetchServerOnline(CancellationToken token){
using HttpClient client=new HttpClient();
client.Timeout=TimeSpan.FromSeconds(8);
using var response=await client.GetAsync("https://game-server.example/api/stats/online",token).ConfigureAwait(false);
response.EnsureSuccessStatusCode();
var content=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
return ParseServerOnline(content);
}
/// <summary>
/// Runs only when no launch work is busy and no login is pending. The probe runs off the UI thread
/// in the folder of the selected executable. A cancellation is swallowed silently, while other
/// errors appear as a notice. The finally block restores the idle state and completes a window
/// close that was requested during the probe.
/// </summary>
async Task ChooseLaunchOptions(){
if(!busy&&loginCancellation==null){StopVersionCheck();loginCancellation=new CancellationTokenSource();SetLaunchBusy(true);try{var system=Path.GetDirectoryName(AutoLogin.SelectExecutable(clientFolder,settings.Executable));SetStatus(Locale.T("Проверка видеокарты"),Locale.T("Проверяем доступность Vulkan"),0);var support=await Task.Run(()=>RendererProbe.Check(system,storage.Folder,loginCancellation.Token));loginCancellation.Token.ThrowIfCancellationRequested();ShowLaunchOptions(support);}catch(OperationCanceledException){}catch(Exception error){Notice(error.Message);}finally{loginCancellation.Dispose();loginCancellation=null;SetLaunchBusy(false);UpdateSettingsStatus();if(closeRequested)Window.Close();}}
}
async void UpdateClicked(){
// A click while busy cancels the running update or login instead of starting another; Play's update has nothing to cancel.
if(busy)(cancellation??loginCancellation)?.Cancel();else await StartUpdate(false);
}
async void PlayClicked(){
// For the embedded GitHub source Play only finishes a login prepared earlier, and nothing prepares
// one, so that source launches through PerformLoginAsync (options, renderer, autologin).
if(IsGitHubSource)await PerformLoginAsync();else await Play();
}
sealed partial class PublisherDialog{
/// <summary>
/// Ignored while a publication is running. A failure to read the directory is shown in the status
/// line, and the picker is not opened.
/// </summary>
internal async void AddFilesClick(object sender,RoutedEventArgs e){
if(operation!=null)return;string directory;try{directory=readDirectory(true);}catch(Exception error){status.Text=Locale.T("Ошибка: ")+error.Message;return;}var fileDialog=new Microsoft.Win32.OpenFileDialog{Title=Locale.T("Выберите файлы для публикации"),InitialDirectory=directory,Multiselect=true,Filter=Locale.T("Все файлы")+" (*.*)|*.*"};if(fileDialog.ShowDialog(dialog)==true)await publishFiles(fileDialog.FileNames.ToArray(),false);
}
internal async void PublishUpdaterClick(object sender,RoutedEventArgs e){
// A publish needs a token and a Yes on a summary showing the size in MB, where 15728640 bytes /
// 1048576 gives 15.0, and the SHA-256. The settings are persisted only after that Yes. Because the
// early return and the token check sit inside try, finally clears the token field and re-enables
// the controls on every path.
if(operation!=null)return;publicationMode.Text=Locale.T("Режим: публикация апдейтера");try{var next=read();if(string.IsNullOrWhiteSpace(token.Password))throw new InvalidDataException(Locale.T("Введите GitHub token для публикации."));var executable=SelfUpdateInstall.Executable;var release=UpdaterRelease.FromFile(executable);var text=Locale.T("Версия апдейтера: ")+release.Version+"\n"+next.Repository+" / "+next.ReleaseTag+"\n"+(release.Size/1048576D).ToString("0.0")+" MB\nSHA-256: "+release.Sha256;if(MessageBox.Show(dialog,text+Locale.T("\n\nИгроки получат эту версию автоматически. Опубликовать?"),Locale.T("Публикация апдейтера"),MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;persist(next);operation=new CancellationTokenSource();foreach(Control control in publicationControls)control.IsEnabled=false;cancel.Visibility=Visibility.Visible;status.Text=Locale.T("Публикуем апдейтер…");var accessToken=token.Password;await Task.Run(()=>
{var publisher=new UpdaterPublisher(UpdaterRepository.BaseUrl(),accessToken,httpTimeout);return publisher.PublishAsync(next,executable,operation.Token);}
);status.Text=Locale.T("Апдейтер опубликован: ")+release.Version;}catch(OperationCanceledException){status.Text=Locale.T("Публикация отменена.");}catch(Exception error){status.Text=Locale.T("Ошибка: ")+error.Message;}finally{token.Clear();if(operation!=null){operation.Dispose();operation=null;}foreach(Control control in publicationControls)control.IsEnabled=true;cancel.Visibility=Visibility.Collapsed;}
}
}
sealed class SettingsDialog{
public Window dialog;public RadioButton en;public CheckBox ask;public Launcher launcher;
public void Save(object s,RoutedEventArgs e){
// The old values are kept so the settings roll back, in memory and on disk, if saving or applying the
// language throws. A failed save left the file as it was, so a second failure there is ignored.
// RememberLaunchChoice is the inverse of the ask checkbox.
var originalLanguage=launcher.settings.UiLanguage;var originalRememberLaunchChoice=launcher.settings.RememberLaunchChoice;launcher.settings.UiLanguage=en.IsChecked==true?"en":"ru";launcher.settings.RememberLaunchChoice=(ask.IsChecked!=true);try{launcher.storage.SaveSettings(launcher.settings);launcher.ApplyLanguage(launcher.settings.UiLanguage);dialog.Close();}catch(Exception error){launcher.settings.UiLanguage=originalLanguage;launcher.settings.RememberLaunchChoice=originalRememberLaunchChoice;try{launcher.storage.SaveSettings(launcher.settings);}catch(Exception){}launcher.Notice(error.Message);}
}
public async void ChooseLaunch(object s,RoutedEventArgs e){
dialog.Close();await launcher.ChooseLaunchOptions();
}
/// <summary>
/// Closes the dialog before starting the update, passing true where the Update button passes false.
/// </summary>
public async void ForceUpdate(object s,RoutedEventArgs e){
dialog.Close();await launcher.StartUpdate(true);
}
}
}
}
