using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Distribution;

/// <summary>
/// An unattended pass that keeps committed rows CURRENT without inventing data.
/// EPSS refreshes from the store's latest feed values; anything the store cannot
/// currently support is reported, not filled.
/// </summary>
public sealed record ReconcileReport( int FindingsScanned , int EpssRefreshed ,
                                      IReadOnlyList<string> Issues );

public sealed class Reconciler
{
    private readonly Func<DateTimeOffset> m_now;
    private readonly TimeSpan m_reviewInterval;

    /// <summary>
    /// The clock is injectable so review dates and refresh stamps can be tested; the default review
    /// interval is 30 days.
    /// </summary>
    public Reconciler( Func<DateTimeOffset> ? clock = null ,
                       TimeSpan? reviewInterval = null )
    {
        m_now = clock ?? ( () => DateTimeOffset.UtcNow );
        m_reviewInterval = reviewInterval ?? TimeSpan.FromDays( 30 );
    }

    public ReconcileReport Reconcile( CanonicalStore store )
    {
        // One timestamp is taken per pass, so every row touched in a pass gets the same
        // LastRefreshed and review base.
        var now = m_now();
        var issues = new List<string>();
        var scanned = 0;
        var refreshed = 0;

        foreach( var id in store.AllFindingIds() )
        {
            var f = store.GetFinding( id );
            if( f == null )
            {
                issues.Add( "finding " + id + " vanished during scan" );
                continue;
            }
            scanned++;
            bool changed = false;

            // EPSS: refresh from the newest feed value, by CVE alias. A CVE
            // not in the feed keeps its prior value; blank is never fabricated.
            foreach( var cve in f.Aliases.Where( a => a.Type == AliasType.Cve ) )
            {
                var point = store.LatestEpss( cve.Value );
                // Only a differing probability counts as a refresh, and the first CVE alias with
                // such a value wins; later aliases are not consulted.
                if( point != null && f.EpssScore != point.Probability )
                {
                    f.EpssScore = point.Probability;
                    f.EpssPercentile = point.Percentile;
                    changed = true;
                    refreshed++;
                    break;
                }
            }

            // Maintenance review is due.
            if( f.NextReview == null || f.NextReview < now )
            {
                f.NextReview = now + m_reviewInterval;
                changed = true;
            }

            if( changed )
            {
                f.LastRefreshed = now;
                // Only changed rows get a new cache version, so unchanged rows stay out of the
                // next delta bundle.
                f.CacheVersion = store.NextCacheVersion();
                store.UpsertFinding( f );
            }
        }
        return new ReconcileReport( scanned , refreshed , issues );
    }
}
