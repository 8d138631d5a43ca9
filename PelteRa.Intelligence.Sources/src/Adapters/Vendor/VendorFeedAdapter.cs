/*
 * Fetches a vendor feed with a conditional HTTP request built from the cursor's ETag and
 * Last-Modified, parses it, and writes each item to the sink. Items the sink reports as created
 * count as added, and all others count as modified. A 304 response returns the cursor unchanged
 * apart from a zeroed retry count. A 403 or 429 response raises a rate-limit exception, and other
 * failures throw.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Sources.Http;
namespace PelteRa.Intelligence.Sources.Adapters.Vendor;
/// <summary>
/// UtcNow is read once per sync and passed to the parser. RateLimitFallback goes to ParseRetryAfter
/// together with the Retry-After header.
/// </summary>
public sealed class VendorFeedOptions { public string Url{get;init;}="";public string SourceId{get;init;}="vendor-feed";public TrustTier Trust{get;init;}=TrustTier.T2;public TimeSpan RateLimitFallback{get;init;}=TimeSpan.FromSeconds(30);public Func<DateTimeOffset>UtcNow{get;init;}=()=>DateTimeOffset.UtcNow; }
public sealed class VendorFeedAdapter : ISourceAdapter { readonly IHttpTransport m_http; readonly VendorFeedOptions m_options;
 public VendorFeedAdapter(IHttpTransport http,VendorFeedOptions options){m_http=http;m_options=options;Descriptor=new SourceDescriptor(options.SourceId,"Vendor feed",FindingType.Vendor,options.Trust,"vendor/1");}
 public SourceDescriptor Descriptor{get;}
 /// <summary>
 /// Absent response validators or a null MaxModified keep the cursor's previous values, so the next
 /// request stays conditional.
 /// </summary>
 public async Task<SyncResult> SyncAsync(SyncCursor cursor,IRawSink sink,IProgress<string>? progress,CancellationToken ct){DateTimeOffset now=m_options.UtcNow();HttpFetchRequest request=new HttpFetchRequest(m_options.Url).With("If-None-Match",cursor.ETag).With("If-Modified-Since",cursor.LastModified);HttpFetchResult resp=await m_http.SendAsync(request,ct).ConfigureAwait(false);if(resp.IsNotModified)return new SyncResult{NotModified=true,Next=cursor with{RetryCount=0}};if(resp.StatusCode is 403 or 429)throw new RateLimitException(RateLimitException.ParseRetryAfter(resp.RetryAfter,m_options.RateLimitFallback),m_options.SourceId+" rate limited");if(!resp.IsSuccess||resp.Body is null)throw new InvalidOperationException($"{m_options.SourceId} returned HTTP {resp.StatusCode}.");VendorFeed feed=VendorFeedParser.Parse(resp.Body,m_options.SourceId,now);int added=0,modified=0;foreach(var item in feed.Items){var w=await sink.WriteAsync(m_options.SourceId,item,ct).ConfigureAwait(false);if(w.Created)added++;else modified++;}string hw=feed.MaxModified?.ToString("O")??cursor.HighWaterMark;var next=cursor with{HighWaterMark=hw,ETag=resp.ETag??cursor.ETag,LastModified=resp.LastModified??cursor.LastModified,RetryCount=0};progress?.Report($"{m_options.SourceId}: {feed.Items.Count} feed items ({added} new, {modified} updated)");return new SyncResult{Added=added,Modified=modified,Next=next};}}
/// <summary>
/// MaxModified is written to the cursor in round-trip "O" format.
/// </summary>
public sealed record VendorFeed(IReadOnlyList<SyncItem> Items,DateTimeOffset? MaxModified);
