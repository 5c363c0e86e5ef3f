using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace TalroNo
{
    // Минимальный клиент GitHub Releases API для programmatic update checker.
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        public async Task<GitHubRelease> ReadPublicIndexAssetAsync(RepositoryRef repository, string tag, string name, CancellationToken token)
        {
            string url = AssetUrl(repository, tag, name);
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, url, null,
                HttpCompletionOption.ResponseHeadersRead, null, token)
                .ConfigureAwait(false))
            {
                // A missing asset means no index is published, and the caller gets null.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (!response.IsSuccessStatusCode)
                {
                    string body = await ReadBodyAsync(response).ConfigureAwait(false);
                    EnsureSuccess(response, body);
                }
                // The Content-Length check rejects early, but the header may be missing, so the
                // read loop checks again.
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength.Value > MaximumIndexBytes)
                    throw InvalidIndex();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[16384]; int r;
                    while ((r = await ReadNetworkAsync(stream, buf, buf.Length, token).ConfigureAwait(false)) > 0)
                    {
                        // This check runs before each write, so the buffer never exceeds 4194304
                        // bytes (4 MiB). With 4194300 buffered and r = 16, the total 4194316 is
                        // rejected.
                        if (ms.Length + r > MaximumIndexBytes) throw InvalidIndex();
                        ms.Write(buf, 0, r);
                    }
                    PublicReleaseIndex index;
                    // Parse failures surface as the same invalid-index error as size and
                    // validation failures.
                    try { index = JsonStore.Deserialize<PublicReleaseIndex>(Encoding.UTF8.GetString(ms.ToArray())); }
                    catch (ArgumentException) { throw InvalidIndex(); }
                    catch (InvalidOperationException) { throw InvalidIndex(); }
                    ValidateIndex(index, repository, tag);
                    return index.Release;
                }
            }
        }

        // Сериализует публикацию индекса внутри процесса, чтобы два вызова не
        // обновляли один release одновременно (проверка через Release API,
        // затем upload/rename/delete — без gate гонка возможна).
        public async Task PublishReleaseIndexAsync(RepositoryRef repository, GitHubRelease release,
            string token, CancellationToken cancellationToken)
        {
            RequireToken(token);
            // The gate only serializes callers within this process.
            await IndexPublicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await PublishReleaseIndexCoreAsync(repository, release, token, cancellationToken).ConfigureAwait(false); }
            finally { IndexPublicationGate.Release(); }
        }

        // Внутренняя реализация публикации индекса. Схема:
        // 1. Загружает pending asset с временным именем и сверяет
        //    загруженное содержимое с ожидаемым.
        // 2. Переименовывает старый индекс в ReleaseIndexPreviousName
        //    (для rollback), удалив прежний backup.
        // 3. Переименовывает pending в ReleaseIndexName (активация).
        // 4. При ошибке удаляет pending и, если есть старый индекс,
        //    восстанавливает его.
        private async Task PublishReleaseIndexCoreAsync(RepositoryRef repository, GitHubRelease release,
            string token, CancellationToken cancellationToken)
        {
            string pendingName = null;
            GitHubAsset pendingAsset = null;
            try
            {
                GitHubRelease current = await GetReleaseApiAsync(repository, release.tag_name, token, cancellationToken, false)
                    .ConfigureAwait(false);
                if (current == null || current.id != release.id) throw InvalidIndex();
                // The pending upload briefly adds one asset. At 999 assets that makes 1000, which
                // is allowed; at 1000 it would need 1001.
                if (current.assets.Count >= 1000)
                    throw new InvalidOperationException(
                        Brinevan.Locale.T("Для безопасной публикации временно потребуется ") + (current.assets.Count + 1) +
                        Brinevan.Locale.T(" assets, а GitHub Release допускает максимум ") + 1000 +
                        Brinevan.Locale.T(". Создайте новый release tag или увеличьте размер пакета."));
                // SingleOrDefault throws if two assets share this name; the outer catch cleans up
                // and rethrows.
                GitHubAsset oldAsset = current.assets.SingleOrDefault(asset => asset.name == ReleaseIndexName);
                GitHubAsset oldBackup = current.assets.SingleOrDefault(asset => asset.name == ReleaseIndexPreviousName);
                PublicReleaseIndex index = new PublicReleaseIndex
                {
                    Schema = 1,
                    Repository = repository.FullName,
                    Release = CopyRelease(current)
                };
                // Index, pending and backup assets are left out so the index never lists itself.
                index.Release.assets.RemoveAll(asset => IsReleaseIndexAsset(asset.name));
                ValidateIndex(index, repository, release.tag_name);
                byte[] expected = Encoding.UTF8.GetBytes(JsonStore.Serialize(index));
                if (expected.Length > MaximumIndexBytes) throw InvalidIndex();
                // A fresh "N" Guid (32 hex digits) keeps this name distinct from pending assets
                // left behind by earlier failed runs.
                pendingName = ReleaseIndexPendingPrefix + Guid.NewGuid().ToString("N") + ".json";
                // Сначала загружаем pending asset — при неудаче откатываем без изменения индекса.
                pendingAsset = await UploadBytesAsync(repository, current, pendingName, expected, token, cancellationToken)
                    .ConfigureAwait(false);
                byte[] pendingBytes = await DownloadAssetBytesAsync(pendingAsset, token, cancellationToken).ConfigureAwait(false);
                // The uploaded asset must match byte for byte before it replaces the live index.
                if (!expected.SequenceEqual(pendingBytes)) throw InvalidIndex();
                // This is the last cancellation check before the live index is touched.
                cancellationToken.ThrowIfCancellationRequested();
                // Переименовываем старый индекс в backup (для rollback при ошибке).
                // При неудаче попытаемся восстановить старый индекс.
                Exception activationError = null;
                try
                {
                    if (oldAsset != null)
                    {
                        // The earlier backup is deleted first so its name is free for the old
                        // index.
                        if (oldBackup != null) await DeleteAssetAsync(repository, oldBackup.id, token, cancellationToken).ConfigureAwait(false);
                        await RenameAssetAsync(repository, oldAsset.id, ReleaseIndexPreviousName, token, cancellationToken).ConfigureAwait(false);
                    }
                    await RenameAssetAsync(repository, pendingAsset.id, ReleaseIndexName, token, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception renameError)
                {
                    // The error is held here instead of thrown so the cache is cleared and the
                    // restore is attempted first.
                    activationError = renameError;
                }
                finally
                {
                    // Инвалидируем memory cache в любом случае — и после успешной
                    // активации, и после сбоя переименования.
                    lock (MetadataLock) Metadata.Remove(repository.FullName + "/" + release.tag_name);
                }
                if (activationError != null)
                {
                    // Asset ids stay the same after a rename, so oldAsset's id still finds the old
                    // index even if it was already renamed to the backup name. With no old index,
                    // the earlier backup is restored instead.
                    GitHubAsset backupToRestore = oldAsset ?? oldBackup;
                    if (backupToRestore != null)
                    {
                        try
                        {
                            // No cancellation token is passed, so the restore still runs after the
                            // caller has cancelled.
                            await RestoreReleaseIndexAsync(repository, current, backupToRestore.id, token).ConfigureAwait(false);
                        }
                        catch (Exception restoreError)
                        {
                            activationError = new AggregateException(activationError, restoreError);
                        }
                    }
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                    ExceptionDispatchInfo.Capture(activationError).Throw();
                }
            }
            catch (Exception error)
            {
                // pendingName is set before the upload starts, so cleanup also runs when the
                // upload itself failed and pendingAsset is still null.
                if (pendingName != null)
                {
                    try
                    {
                        // Cleanup failures are swallowed so the original error is the one that
                        // reaches the caller.
                        await CleanupPendingReleaseIndexAsync(repository, release, pendingName, pendingAsset, token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }
}
