namespace RssCafe.Core;

/// <summary>All counters and outcomes of one refresh run.</summary>
public sealed class RefreshSummary
{
    /// <summary>How many feeds were checked (excluding the disabled ones).</summary>
    public int FeedsChecked { get; set; }

    /// <summary>How many new items were added across all feeds.</summary>
    public int NewItems { get; set; }

    /// <summary>Feeds whose server asked for a login — show "update site", not a bold flood of errors.</summary>
    public List<Node> AuthRequired { get; } = new();

    /// <summary>Collected error messages — handed to the log by the UI.</summary>
    public List<string> Errors { get; } = new();
}

/// <summary>Progress during a refresh run — forwarded to the progress indicator.</summary>
public sealed class RefreshProgress
{
    /// <summary>How many feeds are done.</summary>
    public int Done { get; init; }

    /// <summary>Total number of feeds (excluding the disabled ones).</summary>
    public int Total { get; init; }

    /// <summary>Title of the feed that was just done (for the status line).</summary>
    public string CurrentTitle { get; init; } = "";
}

/// <summary>
/// Fetches feeds and stores new items — with at most N downloads at once.
/// Knows nothing about the screen or the database; hand it an <see cref="IFeedStore"/> and an <see cref="HttpClient"/>.
/// </summary>
public sealed class FeedRefresher
{
    private readonly IFeedStore _store;
    private readonly HttpClient _http;
    private readonly int _maxParallel;

    /// <summary>Creates a refresher.</summary>
    /// <param name="maxParallel">Maximum number of simultaneous downloads (at least 1).</param>
    public FeedRefresher(IFeedStore store, HttpClient http, int maxParallel = 4)
    {
        _store = store;
        _http = http;
        // Values below 1 become 1: a semaphore count of zero would let no download ever start.
        _maxParallel = Math.Max(1, maxParallel);
    }

    /// <summary>
    /// Refreshes all <paramref name="feeds"/> (the disabled ones are skipped). New items end up in the
    /// store; on error only the fetch state is recorded. Returns the run summary.
    /// </summary>
    public async Task<RefreshSummary> RefreshAsync(
        IReadOnlyList<Node> feeds, IProgress<RefreshProgress>? progress, CancellationToken ct)
    {
        // Disabled feeds are not asked.
        feeds = feeds.Where(f => !f.Disabled).ToList();

        var summary = new RefreshSummary();
        // Caps how many fetches run at once; every other feed task waits here until a slot frees
        // up.
        var gate = new SemaphoreSlim(_maxParallel);
        int done = 0;
        var sync = new object();

        // All tasks are created at once and the semaphore limits them. Select is lazy, so nothing
        // starts until Task.WhenAll enumerates it.
        var work = feeds.Select(async feed =>
        {
            // Cancellation while waiting throws before the try, so Release is not called for a
            // slot that was never taken.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var result = await FeedFetcher.FetchAsync(_http, feed, ct).ConfigureAwait(false);
                // One timestamp per feed, so every item of that fetch and its fetch state share
                // the same receive time.
                var now = DateTime.UtcNow;
                int added = 0;

                if (result.Feed is { } parsed)
                {
                    var items = parsed.Items.Select(p => new FeedItem
                    {
                        Guid = p.Guid,
                        Title = string.IsNullOrWhiteSpace(p.Title) ? (p.Link ?? "") : p.Title,
                        Link = p.Link,
                        Author = p.Author,
                        PublishedUtc = p.PublishedUtc,
                        ReceivedUtc = now,
                        ContentHtml = p.ContentHtml,
                        ImageUrl = p.ImageUrl,
                    }).ToList();
                    // Filtering happens before storing, so ignored items never reach the store.
                    items = ItemFilters.Apply(items, feed.IgnoreWords, feed.StarWords);
                    // The store decides which items are new; the returned count goes into
                    // NewItems.
                    added = _store.AddItems(feed.Id, items);

                    // No recognizable name (for example just the address) — use the real title once.
                    if (!string.IsNullOrWhiteSpace(parsed.Title)
                        && (string.IsNullOrWhiteSpace(feed.Title) || feed.Title == feed.XmlUrl))
                    {
                        _store.RenameNode(feed.Id, parsed.Title);
                        // The in-memory node is updated as well, so the summary and progress below
                        // already show the new title.
                        feed.Title = parsed.Title;
                    }
                }

                // Runs on success and on failure alike, so ETag, Last-Modified and the last error
                // always match the latest attempt.
                _store.UpdateFeedFetchState(feed.Id, now, result.ETag, result.LastModified,
                    result.Error);

                // Tasks finish on different threads; the lock keeps the counters, lists and Done
                // sequence consistent.
                lock (sync)
                {
                    summary.FeedsChecked++;
                    summary.NewItems += added;
                    if (result.AuthRequired) summary.AuthRequired.Add(feed);
                    if (result.Error != null) summary.Errors.Add(feed.Title + ": " + result.Error);
                    done++;
                    // Reported inside the lock so that Done values arrive in increasing order, for
                    // example 1, 2, 3 out of 3.
                    progress?.Report(new RefreshProgress
                    {
                        Done = done,
                        Total = feeds.Count,
                        CurrentTitle = feed.Title,
                    });
                }
            }
            finally
            {
                gate.Release();
            }
        });

        // If any task throws, WhenAll rethrows and the summary is not returned.
        await Task.WhenAll(work).ConfigureAwait(false);
        return summary;
    }
}
