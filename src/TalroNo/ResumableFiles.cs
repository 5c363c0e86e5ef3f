/*
 * Downloads the chunks that make up one update file into a per-file cache folder under the
 * application root, then rebuilds and verifies the file from them. Each chunk is a byte range of a
 * release asset, or an entry inside a ZIP asset whose location comes from a published index or
 * from reading the remote ZIP directory. Ranges below 32 MiB download as one resumable part, and
 * larger ones are cut into 8 MiB segments fetched by up to 32 parallel workers. Assembly joins the
 * parts, inflates deflated entries, and checks the exact size and SHA-256. On bad data it wipes
 * the file's cache and downloads once more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
#nullable disable
namespace TalroNo
{
  internal sealed class ResumableFiles
  {
    /// <summary>
    /// Size of each parallel segment: 8 MiB.
    /// </summary>
    internal const long SegmentBytes = 8388608;
    /// <summary>
    /// Ranges of at least 32 MiB are split into segments; shorter ranges download as a single part
    /// file.
    /// </summary>
    internal const long SplitThreshold = 33554432;
    private readonly GitHubReleaseClient client;
    private readonly Dictionary<string, GitHubAsset> assets;
    /// <summary>
    /// Optional map from bundle name to entry name to a known location inside that ZIP asset; it
    /// spares reading the remote ZIP directory.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ZipLocation>> publishedIndex;
    private readonly string directory;
    private readonly string source;
    /// <summary>
    /// Recursive directory delete, injectable so callers can substitute their own removal.
    /// </summary>
    private readonly Action<string, bool> deleteCacheDirectory;
    /// <summary>
    /// One shared ZIP-directory load per bundle, keyed ordinally, so several entries of the same
    /// asset reuse a single remote read.
    /// </summary>
    private readonly Dictionary<string, Task<RemoteZip>> indexes = new Dictionary<string, Task<RemoteZip>>(StringComparer.Ordinal);

    internal ResumableFiles(
      GitHubReleaseClient client,
      GitHubRelease release,
      string source,
      Dictionary<string, Dictionary<string, ZipLocation>> publishedIndex = null,
      Action<string, bool> deleteCacheDirectory = null)
    {
      this.client = client;
      this.source = source;
      this.publishedIndex = publishedIndex;
      // Defaults to Directory.Delete(path, recursive), matching the (string, bool) signature used
      // by Discard and Complete.
      this.deleteCacheDirectory = deleteCacheDirectory ?? new Action<string, bool>(Directory.Delete);
      // Assets are looked up by exact name; ToDictionary throws if the release holds two assets
      // with the same name.
      assets = release.assets.ToDictionary(a => a.name, StringComparer.Ordinal);
      directory = Brinevan.Updater.SafePath(AppPaths.RootDirectory, ".dramevex-updater/downloads");
      try
      {
        Directory.CreateDirectory(directory);
      }
      catch (Exception ex)
      {
        UpdateService.LogUpdateFailure("create-cache", directory, ex);
        throw;
      }
    }

    internal string FileDirectory(UpdateFileRecord record)
    {
      // The key mixes the source, the whole serialized record and each bundle's asset id and size,
      // so a changed record or re-uploaded asset maps to a fresh folder instead of resuming stale
      // parts. The folder name is the first 32 characters of the key's SHA-256 string.
      string key = source + "|" + JsonStore.Serialize(record) + "|" + string.Join("|", record.Chunks.Select(c => assets[c.Bundle].id + ":" + assets[c.Bundle].size));
      return Brinevan.Updater.SafePath(directory, HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(key)).Substring(0, 32));
    }

    /// <summary>
    /// Full pipeline for one file: fetch all chunks, then assemble and verify, returning the path
    /// of the assembled file.
    /// </summary>
    internal async Task<string> PrepareAsync(
      UpdateFileRecord record,
      Action<long> received,
      Action<double> fraction,
      CancellationToken token,
      Action<double> logicalReceived = null)
    {
      List<DownloadedChunk> downloaded = await DownloadAsync(record, received, fraction, token, logicalReceived).ConfigureAwait(false);
      return await AssembleAsync(record, downloaded, token, received, fraction, logicalReceived).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns one DownloadedChunk per record chunk, in record order, each listing its part files
    /// in the order they must be concatenated.
    /// </summary>
    internal async Task<List<DownloadedChunk>> DownloadAsync(
      UpdateFileRecord record,
      Action<long> received,
      Action<double> fraction,
      CancellationToken token,
      Action<double> logicalReceived = null)
    {
      // Every bundle is checked before any disk work, so a missing asset fails fast without
      // creating a cache folder.
      foreach (UpdateChunkRecord current in record.Chunks)
      {
        if (!assets.ContainsKey(current.Bundle))
          throw new InvalidDataException(Brinevan.Locale.T("В release отсутствует пакет ") + current.Bundle);
      }
      string directory = FileDirectory(record);
      try
      {
        Directory.CreateDirectory(directory);
      }
      catch (Exception ex)
      {
        UpdateService.LogUpdateFailure("create-file-cache", directory, ex);
        throw;
      }
      List<DownloadedChunk> pieces = new List<DownloadedChunk>();
      long completed = 0;
      for (int i = 0; i < record.Chunks.Count; ++i)
      {
        token.ThrowIfCancellationRequested();
        UpdateChunkRecord chunk = record.Chunks[i];
        GitHubAsset asset = assets[chunk.Bundle];
        long offset = chunk.Offset;
        long length = chunk.Size;
        // Method 0 means raw bytes; it stays 0 for plain ranges and takes the ZIP entry's method
        // otherwise.
        int method = 0;
        if (!string.IsNullOrEmpty(chunk.Entry))
        {
          Dictionary<string, ZipLocation> entries;
          ZipLocation location;
          if (publishedIndex != null && publishedIndex.TryGetValue(chunk.Bundle, out entries) && entries.TryGetValue(chunk.Entry, out location))
          {
            // The bounds test is written as Offset > size - Length so it cannot overflow. Only
            // stored (0) and deflate (8) entries are accepted.
            if (location.Size != chunk.Size || location.Offset < 0 || location.Length < 0 || location.Offset > asset.size - location.Length || location.Method != 0 && location.Method != 8)
              throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + record.Path);
            offset = location.Offset;
            length = location.Length;
            method = location.Method;
          }
          else
          {
            Task<RemoteZip> task;
            // The lock covers only the lookup and insert, so concurrent callers share one pending
            // load task for each bundle.
            lock (indexes)
            {
              if (!indexes.TryGetValue(chunk.Bundle, out task))
              {
                task = RemoteZip.LoadAsync(client, asset, token);
                indexes.Add(chunk.Bundle, task);
              }
            }
            RemoteZip zip = await task.ConfigureAwait(false);
            RemoteZipEntry entry;
            if (!zip.Entries.TryGetValue(chunk.Entry, out entry) || entry.Size != chunk.Size)
              throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + record.Path);
            // The entry's header offset is resolved to the start of its data, and the compressed
            // size is what gets downloaded.
            offset = await RemoteZip.DataOffsetAsync(client, asset, entry, token).ConfigureAwait(false);
            length = entry.CompressedSize;
            method = entry.Method;
          }
        }
        DownloadedChunk piece = new DownloadedChunk();
        piece.Size = chunk.Size;
        piece.Method = method;
        // Progress is scaled to logical size: with record size 100, chunk sizes 40 and 60, and the
        // second chunk compressed to 30 bytes, 15 bytes done gives (40 + 15/30*60)/100 = 0.7.
        long before = completed;
        await DownloadChunkAsync(asset, offset, length, directory, i, piece.Parts, (added, done) =>
        {
          received(added);
          if (logicalReceived != null && length > 0)
            logicalReceived((double) added / length * chunk.Size);
          // A zero-length range counts its whole logical size as done. A zero-size record reports
          // 1.0 to avoid dividing by zero.
          fraction(record.Size == 0 ? 1.0 : (before + (length == 0 ? chunk.Size : (double) done / length * chunk.Size)) / record.Size);
        }, token).ConfigureAwait(false);
        pieces.Add(piece);
        completed += chunk.Size;
      }
      // With no bytes to fetch, no callback ever fires, so completion is reported here.
      if (record.Size == 0)
        fraction(1.0);
      return pieces;
    }

    /// <summary>
    /// Adds the part paths for one chunk to parts in concatenation order. Partial files left on
    /// disk are resumed, and any file longer than expected is deleted and restarted.
    /// </summary>
    private async Task DownloadChunkAsync(
      GitHubAsset asset,
      long offset,
      long length,
      string folder,
      int index,
      List<string> parts,
      Action<long, long> progress,
      CancellationToken token)
    {
      string path = Brinevan.Updater.SafePath(folder, index.ToString() + ".part");
      long existing = File.Exists(path) ? new FileInfo(path).Length : 0;
      if (existing > length)
      {
        File.Delete(path);
        existing = 0;
      }
      // A single-part download also covers a large range that an earlier run already finished in
      // one file.
      if (length < SplitThreshold || existing == length)
      {
        // Deltas are measured against the length already on disk, so resumed bytes are not counted
        // as newly received.
        long previous = existing;
        try
        {
          await client.DownloadResumableRangeAsync(asset, offset, length, path, (done, total) =>
          {
            long added = done - previous;
            previous = done;
            progress(added, done);
          }, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          throw;
        }
        catch (Exception ex)
        {
          UpdateService.LogUpdateFailure("download-part", path, ex);
          throw;
        }
        parts.Add(path);
        return;
      }
      List<Segment> segments = new List<Segment>();
      // A partial single file from an earlier run is kept as the leading part, and segments cover
      // only the bytes after it.
      if (existing > 0)
        parts.Add(path);
      // Segment names carry chunk index, start and size. Example: length 40,000,000 gives five
      // segments at 0, 8388608, 16777216, 25165824 and 33554432, the last 6,445,568 bytes long.
      for (long position = existing; position < length; position += SegmentBytes)
      {
        long size = Math.Min(SegmentBytes, length - position);
        string segmentPath = Brinevan.Updater.SafePath(folder, index.ToString() + "-" + position.ToString() + "-" + size.ToString() + ".part");
        long done = File.Exists(segmentPath) ? new FileInfo(segmentPath).Length : 0;
        if (done > size)
        {
          File.Delete(segmentPath);
          done = 0;
        }
        segments.Add(new Segment()
        {
          Path = segmentPath,
          Offset = offset + position,
          Length = size,
          Done = done
        });
        parts.Add(segmentPath);
      }
      // Bytes already present are reported once up front with a zero delta.
      long downloaded = existing + segments.Sum(s => s.Done);
      progress(0, downloaded);
      object gate = new object();
      // Starts at -1 so the first Interlocked.Increment hands out index 0. Each worker keeps
      // claiming the next index until the list runs out.
      int next = -1;
      using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token))
      {
        // Progress updates run under gate because several workers change downloaded and their
        // segment's Done.
        Func<int, Task> work = async worker =>
        {
          try
          {
            int current;
            while ((current = Interlocked.Increment(ref next)) < segments.Count)
            {
              Segment segment = segments[current];
              try
              {
                await client.DownloadResumableRangeAsync(asset, segment.Offset, segment.Length, segment.Path, (done, total) =>
                {
                  lock (gate)
                  {
                    long added = done - segment.Done;
                    segment.Done = done;
                    downloaded += added;
                    progress(added, downloaded);
                  }
                }, stop.Token).ConfigureAwait(false);
              }
              catch (OperationCanceledException)
              {
                throw;
              }
              catch (Exception ex)
              {
                UpdateService.LogUpdateFailure("download-part", segment.Path, ex);
                throw;
              }
            }
          }
          catch
          {
            // Any failure, including cancellation, cancels the linked source so the other workers
            // stop, and WhenAll then surfaces the error.
            stop.Cancel();
            throw;
          }
        };
        // At most 32 workers, and never more than there are segments.
        Task[] workers = Enumerable.Range(0, Math.Min(32, segments.Count)).Select(work).ToArray();
        await Task.WhenAll(workers).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Retries at most once. Corrupt or short data discards the cache before downloading again, and
    /// a missing file or folder triggers a download only if some listed part is really gone; every
    /// other error propagates.
    /// </summary>
    internal async Task<string> AssembleAsync(
      UpdateFileRecord record,
      List<DownloadedChunk> pieces,
      CancellationToken token,
      Action<long> received = null,
      Action<double> fraction = null,
      Action<double> logicalReceived = null)
    {
      int attempt = 0;
      while (true)
      {
        token.ThrowIfCancellationRequested();
        try
        {
          return await AssembleOnceAsync(record, pieces, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          // If the cache cannot be cleared, the original data error is rethrown rather than
          // re-downloading into the same folder.
          if (ex is InvalidDataException || ex is EndOfStreamException)
          {
            bool discarded = false;
            try
            {
              Discard(record);
              discarded = true;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            if (!discarded)
              throw;
          }
          else if (!(ex is FileNotFoundException || ex is DirectoryNotFoundException) || !pieces.SelectMany(piece => piece.Parts).Any(part => !File.Exists(part)))
            throw;
          if (attempt >= 1)
            throw;
        }
        // The fresh download rebuilds the part list, since a discarded folder invalidates the old
        // paths.
        token.ThrowIfCancellationRequested();
        pieces = await DownloadAsync(record, received ?? (_ => { }), fraction ?? (_ => { }), token, logicalReceived).ConfigureAwait(false);
        ++attempt;
      }
    }

    /// <summary>
    /// Writes file.download in the file's cache folder and hashes the same bytes as they are
    /// written, so the file is read only once.
    /// </summary>
    private async Task<string> AssembleOnceAsync(
      UpdateFileRecord record,
      List<DownloadedChunk> pieces,
      CancellationToken token)
    {
      string tmp = Brinevan.Updater.SafePath(FileDirectory(record), "file.download");
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(tmp));
        using (SHA256 sha = SHA256.Create())
        {
          using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan))
          {
            byte[] buffer = new byte[1048576];
            foreach (DownloadedChunk piece in pieces)
            {
              using (JoinedParts joined = new JoinedParts(piece.Parts))
              {
                // Method 8 is inflated from the joined parts, and any other method is copied as
                // is.
                using (Stream input = piece.Method != 8 ? joined : (Stream) new DeflateStream(joined, CompressionMode.Decompress))
                {
                  long remaining = piece.Size;
                  while (remaining > 0)
                  {
                    token.ThrowIfCancellationRequested();
                    int read = await input.ReadAsync(buffer, 0, (int) Math.Min(buffer.Length, remaining), token).ConfigureAwait(false);
                    if (read == 0)
                      throw new EndOfStreamException(record.Path);
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                    await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    remaining -= read;
                  }
                  // The stream must end exactly at the chunk's size; trailing bytes count as
                  // corrupt data, which leads AssembleAsync to discard and retry.
                  if (input.ReadByte() != -1)
                    throw new InvalidDataException(Brinevan.Locale.T("Неверный размер или SHA-256 файла."));
                }
              }
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            // Compares the hex digest case-insensitively with the record's hash, after dashes are
            // stripped from BitConverter's output.
            if (output.Length != record.Size || !string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), record.Sha256, StringComparison.OrdinalIgnoreCase))
              throw new InvalidDataException(Brinevan.Locale.T("SHA-256 или размер не совпал для ") + record.Path);
            // Flushes to the physical disk before the path is returned for installation.
            output.Flush(true);
          }
        }
        return tmp;
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        UpdateService.LogUpdateFailure("assemble-cache", tmp, ex);
        throw;
      }
    }

    /// <summary>
    /// Removes one file's cache folder. When installed is true, certain IO errors are logged and
    /// left for later cleanup rather than thrown.
    /// </summary>
    internal void Discard(UpdateFileRecord record, bool installed = false)
    {
      string fileDirectory = FileDirectory(record);
      try
      {
        if (Directory.Exists(fileDirectory))
          deleteCacheDirectory(fileDirectory, true);
      }
      catch (IOException ex)
      {
        UpdateService.LogUpdateFailure("discard-cache", fileDirectory, ex);
        if (installed && DeferredCleanup(ex))
          return;
        throw;
      }
      catch (Exception ex)
      {
        UpdateService.LogUpdateFailure("discard-cache", fileDirectory, ex);
        throw;
      }
    }

    /// <summary>
    /// Removes the whole downloads folder once updating is done. The same IO errors that Discard
    /// tolerates only when installed is true are always tolerated here.
    /// </summary>
    internal void Complete()
    {
      try
      {
        Brinevan.Updater.SafePath(AppPaths.RootDirectory, ".dramevex-updater/downloads");
        if (Directory.Exists(directory))
          deleteCacheDirectory(directory, true);
      }
      catch (IOException ex)
      {
        UpdateService.LogUpdateFailure("complete-cache", directory, ex);
        if (DeferredCleanup(ex))
          return;
        throw;
      }
      catch (Exception ex)
      {
        UpdateService.LogUpdateFailure("complete-cache", directory, ex);
        throw;
      }
    }

    /// <summary>
    /// True for three specific HResult values that let cleanup be deferred instead of failing.
    /// </summary>
    private static bool DeferredCleanup(IOException error) => error.HResult == -2147024751 || error.HResult == -2147024864 || error.HResult == -2147024863;

    /// <summary>
    /// Mutable per-segment state; Done tracks bytes on disk and is updated only under the worker
    /// lock.
    /// </summary>
    private sealed class Segment
    {
      internal string Path;
      internal long Offset;
      internal long Length;
      internal long Done;
    }
  }
}
