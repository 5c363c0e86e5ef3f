using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;
using TalroNo;

namespace Brinevan {
  public sealed partial class Launcher {
  /// <summary>
  /// Choosing the already selected account clears the selection. Errors are shown here because an
  /// async void method cannot pass them to its caller.
  /// </summary>
  async void SelectAccount(Account item) { try { settings.SelectedAccount = settings.SelectedAccount == item.Id ? null : item.Id; storage.SaveSettings(settings); RefreshAccounts(); } catch (Exception ex) { await ShowUpdaterErrorAsync(ex, "Выбор аккаунта", null); } }
  /// <summary>
  /// Does nothing while another operation runs and opens settings when no manifest source is set.
  /// UpdateIncomplete is saved as true before files change and cleared only after success, so an
  /// interrupted run leaves it set. Without fullCheck, the first call only checks and keeps the
  /// plan; the next call applies that plan. Any failure or cancel drops the plan so it is rebuilt.
  /// A password prompt returning null ends the run before any file changes. The finally block also
  /// runs on that early return: it frees the token, clears busy and performs a close requested
  /// during the run.
  /// </summary>
  async Task StartUpdate(bool fullCheck) { if (switchingClient || busy || loginCancellation != null || selfInstalling) return; if (string.IsNullOrEmpty(settings.ManifestSource)) { ShowSettings(); return; } StopVersionCheck(); cancellation = new CancellationTokenSource(); SetBusy(true); Exception failure = null; string logPath = null; try { try { var progress = new Progress<UpdateProgress>(p => ShowUpdateProgress(p)); Updater.EnsureGameClosed(clientFolder); await Task.Run(RestoreGameBackups); if (IsGitHubSource) { var github = new GitHubUpdater(p => ((IProgress<UpdateProgress>)progress).Report(new UpdateProgress(p.StatusText, p.DetailText, p.Percentage, p.RemainingText))); var config = GitHubConfig(); string updatePassword = null; var challenge = await Task.Run(() => github.GetPasswordChallengeAsync(config, fullCheck, cancellation.Token)); if (challenge.RequiresPassword) { updatePassword = UpdatePasswordPrompt.Request(Window, challenge.Version); if (updatePassword == null) { SetStatus(Locale.T("Обновление отменено"), Locale.T("Пароль не введён"), 0, null); return; } } settings.UpdateIncomplete = true; storage.SaveSettings(settings); await Task.Run(() => github.UpdateAsync(config, cancellation.Token, fullCheck, updatePassword)); settings.UpdateIncomplete = false; storage.SaveSettings(settings); plan = null; availability = UpdateAvailability.Current; versionCheckFailed = false; } else { using (var updater = new Updater(clientFolder, settings.ManifestSource, p => ((IProgress<UpdateProgress>)progress).Report(p))) { if (fullCheck) { settings.UpdateIncomplete = true; storage.SaveSettings(settings); var repairPlan = await Task.Run(() => updater.Check(cancellation.Token)); if (repairPlan.Pending.Count > 0) await Task.Run(() => updater.Apply(repairPlan, cancellation.Token)); plan = null; settings.UpdateIncomplete = false; storage.SaveSettings(settings); } else { var pendingPlan = plan; if (pendingPlan != null && pendingPlan.Pending.Count > 0) { settings.UpdateIncomplete = true; storage.SaveSettings(settings); await Task.Run(() => updater.Apply(pendingPlan, cancellation.Token)); plan = null; settings.UpdateIncomplete = false; storage.SaveSettings(settings); } else { plan = await Task.Run(() => updater.Check(cancellation.Token)); settings.UpdateIncomplete = plan.Pending.Count > 0; storage.SaveSettings(settings); } } } } } catch (OperationCanceledException) { plan = null; SetStatus(Locale.T("Загрузка приостановлена"), IsGitHubSource ? Locale.T("Загруженные файлы сохранены. Можно продолжить позже.") : Locale.T("Повторите проверку, чтобы продолжить"), 0, null); } catch (GameRunningException ex) { plan = null; SetStatus(Locale.T("Клиент запущен"), ex.Message, 0, null); failure = ex; } catch (Exception ex) { plan = null; logPath = UpdateService.LogUpdateFailure(fullCheck ? "launcher-repair" : "launcher-update", clientFolder, ex, null, storage.Folder); var diagnosticMessageText = logPath == null ? Locale.T("Не удалось записать лог ошибки.") : Locale.T("Лог ошибки: ") + logPath; SetStatus(Locale.T("Не удалось завершить операцию"), UpdateErrorMessage(ex), 0, diagnosticMessageText); failure = ex; } if (failure != null) await ShowUpdaterErrorAsync(failure, fullCheck ? "Восстановление клиента" : "Обновление клиента", logPath); } finally { cancellation.Dispose(); cancellation = null; SetBusy(false); if (closeRequested) Window.Close(); } }
  }
}
