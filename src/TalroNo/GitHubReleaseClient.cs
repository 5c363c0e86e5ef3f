/*
 * Checks a published release index against a repository and tag, records anonymous GitHub
 * rate-limit state from failed responses, and downloads byte ranges of release assets either into
 * memory or appended to a file. Both range readers hold a slot from Transfers.EnterAsync for the
 * whole transfer and report bytes to Transfers.Received as deltas. The rate-limit path stores the
 * retry time and exception under MetadataLock before throwing. File downloads resume from whatever
 * length already sits at the destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalroNo
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        private static void ValidateIndex(PublicReleaseIndex index, RepositoryRef repository, string tag)
        {
            // The index is rejected unless schema is 1, the repository name matches ignoring case,
            // the release id is positive, the tag matches exactly and there are at most 1000
            // assets.
            if (index == null || index.Schema != 1 || !string.Equals(index.Repository, repository.FullName, StringComparison.OrdinalIgnoreCase) || index.Release == null || index.Release.id <= 0L || index.Release.tag_name != tag || index.Release.assets == null || index.Release.assets.Count > 1000) throw InvalidIndex();
            var names=new HashSet<string>(StringComparer.Ordinal); var ids=new HashSet<long>(); Uri source;
            // Each asset needs a positive id, a non-negative size and a non-blank name without
            // slashes; names and ids must be unique. Its URL must be plain https on github.com
            // with the default port and no user info, query or fragment, and its path must equal
            // the one AssetUrl builds for this repository, tag and name.
            foreach(var asset in index.Release.assets){ if(asset==null||asset.id<=0L||asset.size<0L||string.IsNullOrWhiteSpace(asset.name)||asset.name.IndexOfAny(new[]{'/','\\'})>=0||!names.Add(asset.name)||!ids.Add(asset.id)) throw InvalidIndex(); if(!Uri.TryCreate(asset.browser_download_url,UriKind.Absolute,out source)||source.Scheme!=Uri.UriSchemeHttps||source.Host!="github.com"||!string.IsNullOrEmpty(source.UserInfo)||!source.IsDefaultPort||!string.IsNullOrEmpty(source.Query)||!string.IsNullOrEmpty(source.Fragment)||!string.Equals(source.AbsolutePath,new Uri(AssetUrl(repository,tag,asset.name)).AbsolutePath,StringComparison.Ordinal)) throw InvalidIndex(); }
        }

        private static readonly SemaphoreSlim IndexPublicationGate=new SemaphoreSlim(1,1);
        private static readonly object MetadataLock = new object();
        /// <summary>
        /// Static, so it is shared by every client; keys compare ignoring case.
        /// </summary>
        private static readonly Dictionary<string, MetadataCache> Metadata=new Dictionary<string, MetadataCache>(StringComparer.OrdinalIgnoreCase);
        private void ObserveAnonymousRateLimit(HttpResponseMessage response, string body)
        {
            IEnumerable<string> values;
            string remaining=response.Headers.TryGetValues("X-RateLimit-Remaining",out values)?values.FirstOrDefault():null;
            // A 429 always counts as limited; a 403 counts only when the remaining header is "0"
            // or the body mentions "rate limit". Any other response returns without side effects.
            bool limited=response.StatusCode==(HttpStatusCode)429||(response.StatusCode==HttpStatusCode.Forbidden&&(remaining=="0"||(body??"").IndexOf("rate limit",StringComparison.OrdinalIgnoreCase)>=0));
            if(!limited)return; var now=MetadataClock();
            var retryAt=now.AddMinutes(5);long reset=0;
            // Digits only; the upper bound keeps AddSeconds inside the DateTimeOffset range, so a
            // bad header falls back to the five-minute default.
            bool hasReset=response.Headers.TryGetValues("X-RateLimit-Reset",out values) && long.TryParse(values.FirstOrDefault(),NumberStyles.None,CultureInfo.InvariantCulture,out reset) && reset>0L && reset<=253402300799L;
            if(hasReset)retryAt=new DateTimeOffset(1970,1,1,0,0,0,TimeSpan.Zero).AddSeconds(reset);
            // Retry-After replaces the reset time only when it is later, or when there is no
            // reset; a missing delta makes it now.
            if(response.Headers.RetryAfter != null){ var retry=response.Headers.RetryAfter.Date??now.Add(response.Headers.RetryAfter.Delta??TimeSpan.Zero); if(!hasReset || retry>retryAt)retryAt=retry; }
            // A time at or before now becomes now plus 30 seconds, so a caller never retries at
            // once.
            if(retryAt<=now)retryAt=now.AddSeconds(30); var exception=new GitHubRateLimitException(retryAt);
            // Both fields change under one lock so readers see a matching time and exception.
            lock(MetadataLock){ AnonymousRetryAt=retryAt; AnonymousLimit=exception; }
            throw exception;
        }

        internal static TimeSpan NetworkReadTimeout=TimeSpan.FromSeconds(30);

        private sealed class BusyDownloadException:HttpRequestException{internal readonly TimeSpan Delay;internal BusyDownloadException(int status,TimeSpan delay):base("GitHub download: HTTP "+status){Delay=delay;}}

        private sealed class MetadataCache{internal GitHubRelease Release;internal bool Loaded;internal DateTimeOffset Expires;internal GitHubRateLimitException Limit;internal readonly SemaphoreSlim Gate=new SemaphoreSlim(1,1);}
        private sealed class GitHubRateLimitException:HttpRequestException{internal readonly DateTimeOffset RetryAt;internal GitHubRateLimitException(DateTimeOffset retryAt):base(Brinevan.Locale.T("GitHub временно ограничил проверки обновлений. Следующая попытка после ")+retryAt.ToLocalTime().ToString("HH:mm:ss")+"."){RetryAt=retryAt;}}

        /// <summary>
        /// The callback turns CopyExactAsync's running total into deltas via previous; e.g. totals
        /// 300 then 800 report 300 and 500.
        /// </summary>
        internal async Task<byte[]> ReadRangeAsync(GitHubAsset asset,long offset,int length,CancellationToken token){using(await Transfers.EnterAsync(token).ConfigureAwait(false))using(var response=await OpenRangeAsync(asset,offset,length,token).ConfigureAwait(false)) using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(var output=new MemoryStream(length)){var previous=0L;await CopyExactAsync(input,output,length,(done,total)=>{Transfers.Received(done-previous);previous=done;},token,true).ConfigureAwait(false);return output.ToArray();}}

        internal async Task DownloadResumableRangeAsync(GitHubAsset asset,long offset,long length,string destination,Action<long,long> progress,CancellationToken token)
        {
            // Makes a single attempt; no retry happens here.
            await DownloadRangeOnceAsync(asset,offset,length,destination,progress,token).ConfigureAwait(false);
        }
        private async Task DownloadRangeOnceAsync(GitHubAsset asset,long offset,long length,string destination,Action<long,long> progress,CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Bytes already on disk count as downloaded; a file longer than the range is deleted
            // and restarted.
            long present=File.Exists(destination)?new FileInfo(destination).Length:0L;
            if(present>length) { File.Delete(destination);present=0L;} if(progress!=null)progress(present,length);
            // For a zero-length range with no file, an empty file is still created so the
            // destination exists.
            if(present==length) { if(!File.Exists(destination))File.WriteAllBytes(destination,new byte[0]); return; }
            // With length 1000 and 400 present, this asks for offset+400 and 600 bytes, appends
            // them and reports 400+done of 1000; Flush(true) pushes data to disk before returning.
            using(await Transfers.EnterAsync(token).ConfigureAwait(false))using(var response=await OpenRangeAsync(asset,offset+present,length-present,token).ConfigureAwait(false))using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(var output=new FileStream(destination,FileMode.Append,FileAccess.Write,FileShare.Read,1024*128,FileOptions.Asynchronous)){var previous=0L;await CopyExactAsync(input,output,length-present,(done,total)=>{Transfers.Received(done-previous);previous=done;if(progress!=null)progress(present+done,length);},token,true).ConfigureAwait(false);output.Flush(true);}
        }
    }
}
