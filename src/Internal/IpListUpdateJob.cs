using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// The background job that keeps the lists of addresses current, and puts their stored copies to
/// use when the application starts. It is singleton: one loop per application.
///
/// On start it puts the stored copies in use (the countries among them), so geo-fencing is right
/// from the first request. Then, each hour, it checks every list that is due, downloads a newer
/// copy if there is one, and puts it to use at once.
///
/// One list failing to download changes nothing about the ones that worked.
/// </summary>
internal sealed class IpListUpdateJob : BackgroundService
{
    // How often the job steps back to see what is due. The lists are downloaded much less often
    // than this; the check is cheap.
    private static readonly TimeSpan Pause = TimeSpan.FromHours(1);

    private IIpListStore                    _store;
    private IIpListSource                   _source;
    private IpLists                         _lists;
    private IIpAccessObserver               _observer;
    private TimeProvider                    _time;
    private ILogger<IpListUpdateJob>        _logger;
    private IOptions<IpAccessOptions>?      _options;
    private IServiceProviderIsService?      _registered;
    // The day each list lapsed was last reported, so it is reported once a day, not once an hour.
    private readonly Dictionary<IpListKind, DateOnly> _reported = new();

    // One pass at a time: the loading at the start, the checks and the reports must not run
    // together over the same lists.
    private readonly SemaphoreSlim _updating = new(1, 1);

    public IpListUpdateJob(
        IIpListStore                store,
        IIpListSource               source,
        IpLists                     lists,
        IIpAccessObserver           observer,
        TimeProvider                time,
        ILogger<IpListUpdateJob>    logger,
        IOptions<IpAccessOptions>?  options  = null,

        // Whether an IIpAccessSettings has been registered: without one there is no geo-fence.
        // Optional, so a hand-built job still works.
        IServiceProviderIsService?  registered = null)
    {
        _store      = store;
        _source     = source;
        _lists      = lists;
        _observer   = observer;
        _time       = time;
        _logger     = logger;
        _options    = options;
        _registered = registered;
    }

    /// <summary>How often a list is checked for a fresh copy: the Private Relay list weekly, the
    /// others daily.</summary>
    internal static TimeSpan CheckEvery(IpListKind kind) => kind == IpListKind.PrivateRelay
                                                                ? TimeSpan.FromDays(7)
                                                                : TimeSpan.FromDays(1);

    /// <summary>
    /// Loads every stored list, then keeps the lists fresh for as long as the application runs.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task.Yield returns control to the host at once, so StartAsync is not held up by the
        // store reads and list loading that follow; without it the synchronous start of the method
        // would run on the host's start-up path.
        await Task.Yield();   // the rest runs on the background, not during the start of the host

        // With no IServiceProviderIsService injected the check is skipped and nothing is warned,
        // so a hand-built job stays quiet about a missing geo-fence.
        if (_registered is not null && !_registered.IsService(typeof(IIpAccessSettings)))
        {
            _logger.LogWarning("IP access: the application has registered no IIpAccessSettings, so geo-fencing is off");
        }

        // Every kind is loaded before the loop's first check, so a stored copy is in use even when
        // the download that follows fails or is switched off.
        foreach (var kind in Enum.GetValues<IpListKind>())
        {
            // Whatever is not yet stored is downloaded by the first check, below.
            await LoadStoredAsync(kind, stoppingToken);
        }

        // Only an explicit false switches downloading off; with no options at all, downloading
        // stays on.
        if (_options?.Value.Lists.Download == false)
        {
            // The stored copies are all there is; nothing more is downloaded.
            _logger.LogWarning("IP lists: downloading is switched off (IpAccess:Lists:Download); only stored copies are used");
            return;
        }

        // The loop runs each kind in turn, then the report; the report reads the states just saved
        // by the checks, so a list downloaded in this pass is not reported out of date.
        while (stoppingToken.IsCancellationRequested is false)
        {
            foreach (var kind in Enum.GetValues<IpListKind>())
            {
                await UpdateIfDueAsync(kind, stoppingToken);
            }

            // Each list that has gone out of date says so, once a day.
            await ReportOutOfDateAsync(stoppingToken);

            try
            {
                // The delay goes through the injected TimeProvider, so a test clock can step the
                // loop an hour at a time.
                await Task.Delay(Pause, _time, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // The host is stopping.
                return;
            }
        }
    }

    /// <summary>
    /// Puts a list's stored copy in use, if there is one. Run when the job starts.
    /// </summary>
    internal async Task LoadStoredAsync(IpListKind kind, CancellationToken cancellationToken)
    {
        // Waiting honours cancellation, so a stopping host does not sit behind a long download in
        // another pass.
        await _updating.WaitAsync(cancellationToken);

        try
        {
            await LoadAsync(kind, cancellationToken);
        }
        finally
        {
            _updating.Release();
        }
    }

    private async Task LoadAsync(IpListKind kind, CancellationToken cancellationToken)
    {
        try
        {
            var stored = await _store.FindAsync(kind, cancellationToken);

            // An empty content is treated like no stored copy: a saved state after a failed first
            // download has no content, and it must not be read as an empty list.
            if (stored is null || stored.Content.Length is 0)
            {
                // Nothing stored yet: the first check downloads it, unless downloading is off.
                if (_options?.Value.Lists.Download == false)
                {
                    _logger.LogWarning("IP lists: no stored copy of the {Kind} list, and downloading is switched off, so it is not in use", kind);
                }
                else
                {
                    _logger.LogWarning("IP lists: no stored copy of the {Kind} list yet; it is downloaded now", kind);
                }

                return;
            }

            // Stored content is gzipped by UpdateAsync before saving, so it is unzipped here
            // before reading; the source always sees the published form.
            var list = _source.Read(kind, Gzip.Unzip(stored.Content));
            _lists.Use(kind, list);

            if (list.Count > 0)
            {
                _logger.LogInformation("IP lists: the {Kind} list {Version} is in use, {Ranges} ranges", kind, stored.Version, list.Count);
            }
            else
            {
                _logger.LogInformation("IP lists: the {Kind} list {Version} is in use", kind, stored.Version);
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(exception, "IP lists: the stored {Kind} list could not be loaded", kind);
        }
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// Checks every list now, whether or not it is due, puts up a fresh copy of each that differs,
    /// and reports those out of date. False when downloading is switched off.
    /// </summary>
    internal async Task<bool> CheckNowAsync(CancellationToken cancellationToken)
    {
        if (_options?.Value.Lists.Download == false)
        {
            _logger.LogWarning("IP lists: a check was asked for, but downloading is switched off (IpAccess:Lists:Download)");
            return false;
        }

        foreach (var kind in Enum.GetValues<IpListKind>())
        {
            await UpdateIfDueAsync(kind, cancellationToken, force: true);
        }

        await ReportOutOfDateAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// One pass: downloads the list if it is due, and puts up its copy if it is new.
    ///
    /// Admitted one at a time: the job's own loop and a request for a fresh check both land here,
    /// and a download must not run twice over the same list.
    /// </summary>
    internal async Task UpdateIfDueAsync(IpListKind kind, CancellationToken cancellationToken, bool force = false)
    {
        // LoadStoredAsync, UpdateIfDueAsync and ReportOutOfDateAsync share one semaphore, and none
        // calls another while holding it, since SemaphoreSlim is not reentrant.
        await _updating.WaitAsync(cancellationToken);

        try
        {
            await UpdateAsync(kind, force, cancellationToken);
        }
        finally
        {
            _updating.Release();
        }
    }

    private async Task UpdateAsync(IpListKind kind, bool force, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        StoredIpList stored;

        try
        {
            stored = await _store.FindAsync(kind, cancellationToken)
                  ?? new StoredIpList { Kind = kind };
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(exception, "IP lists: the stored {Kind} list could not be read; it is tried again within the hour", kind);
            return;
        }

        // A stored copy counts only when it is also in use; a copy that failed to load at start is
        // downloaded again regardless of CheckedAt, and without a stored version so the source
        // sends the newest.
        var hasStored  = stored.Content.Length > 0 && _lists.Has(kind);
        if (force == false && hasStored && stored.CheckedAt is { } checkedAt)
        {
            // For example, a Private Relay list checked 3 days ago waits 4 more days, while a Tor
            // list checked 25 hours ago is checked now.
            if ((now - checkedAt) < CheckEvery(kind))
            {
                return;
            }
        }

        try
        {
            // A null result means the stored version is still current; nothing is read or
            // replaced, yet LastError is still cleared below as the check worked.
            var download = await _source.DownloadAsync(kind, hasStored ? stored.Version : null, cancellationToken);

            if (download is not null)
            {
                var sha256 = Convert.ToHexString(SHA256.HashData(download.Content));

                // The hash, not the version, decides whether the copy is new; a list not yet in
                // use is read even when the hash matches, to put a stored but unloaded copy to
                // use.
                if (sha256 != stored.Sha256 || !_lists.Has(kind))
                {
                    var list = _source.Read(kind, download.Content);
                    // The list is put to use before the stored state changes, so a read that
                    // throws leaves both the list in use and the stored copy as they were.
                    _lists.Use(kind, list);

                    stored.Version      = download.Version;
                    stored.Sha256       = sha256;
                    // The hash is taken over the unzipped content, so it compares equal across
                    // downloads whatever the zipping produces.
                    stored.Content      = Gzip.Zip(download.Content);
                    stored.Count        = list.Count;
                    stored.DownloadedAt = now;

                    if (list.Count > 0)
                    {
                        _logger.LogInformation("IP lists: downloaded the {Kind} list {Version}, {Ranges} ranges", kind, download.Version, list.Count);
                    }
                    else
                    {
                        _logger.LogInformation("IP lists: downloaded the {Kind} list {Version}", kind, download.Version);
                    }
                }
            }

            stored.LastError = "";

            // ListUpdated is reported on every successful check while the copy is no older than
            // OldAfter, not only when a new copy arrived.
            if (_lists.Has(kind) && stored.DownloadedAt is { } downloadedAt
                && now - downloadedAt <= IpListState.OldAfter)
            {
                Observe(o => o.ListUpdated(kind, downloadedAt));
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The failure is recorded and reported, and the list keeps the copy it has so far.
            _logger.LogWarning(exception, "IP lists: the {Kind} list could not be updated; the one in use stays", kind);

            // Only an IpListException's message is kept as LastError; other failures keep a fixed
            // text, their detail going to the log alone.
            stored.LastError = exception is IpListException problem ? problem.Message
                                                                     : "The download failed. See the log.";

            Observe(o => o.ListUpdateFailed(kind, stored.LastError));
        }

        // Set on failure too, so a failing source is tried again once the list is due, not every
        // hour; a list never put to use is still tried each hour, as hasStored is false.
        stored.CheckedAt = now;   // so it is not checked again until it is due, whether or not it worked

        try
        {
            // A failed save leaves the list in use but unstored; the next check finds the old
            // state and downloads again.
            await _store.SaveAsync(stored, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(exception, "IP lists: the {Kind} list could not be stored", kind);
        }
    }

    // ---------------------------------------------------------------------
    // A list left to go out of date.

    /// <summary>
    /// Says, once a day, which lists are out of date: those not in use at all, and those whose
    /// copy was downloaded longer ago than <see cref="IpListState.OldAfter"/>. It says so in the
    /// log, and to the observer. A copy gone out of date is still put to use.
    /// </summary>
    internal async Task ReportOutOfDateAsync(CancellationToken cancellationToken)
    {
        await _updating.WaitAsync(cancellationToken);

        try
        {
            await ReportAsync(cancellationToken);
        }
        finally
        {
            _updating.Release();
        }
    }

    private async Task ReportAsync(CancellationToken cancellationToken)
    {
        var now   = _time.GetUtcNow().UtcDateTime;
        var today = DateOnly.FromDateTime(now);

        IReadOnlyList<StoredIpList> states;

        try
        {
            states = await _store.StatesAsync(cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(exception, "IP lists: the stored lists could not be read");
            return;
        }

        foreach (var kind in Enum.GetValues<IpListKind>())
        {
            var downloadedAt = states.FirstOrDefault(s => s.Kind == kind)?.DownloadedAt;

            // A list not in use is out of date; one in use, once its copy has grown too old.
            var outOfDate = !_lists.Has(kind)
                         || downloadedAt is { } at && now - at > IpListState.OldAfter;

            if (!outOfDate)
            {
                // Clearing the entry means a list that goes out of date again is reported on the
                // same day it does.
                _reported.Remove(kind);
            }
            else if (!_reported.TryGetValue(kind, out var reportedOn) || reportedOn != today)
            {
                _reported[kind] = today;   // once a day

                _logger.LogWarning("IP lists: the {Kind} list is out of date (downloaded {DownloadedAt})",
                                   kind, downloadedAt?.ToString("yyyy-MM-dd") ?? "never");

                // The date passed is null for a list not in use, even if a stored copy has one.
                Observe(o => o.ListOutOfDate(kind, _lists.Has(kind) ? downloadedAt : null));
            }
        }
    }

    private void Observe(Action<IIpAccessObserver> report)
    {
        // A failing observer must not end the pass or the background loop, so every call to it is
        // caught and logged.
        try
        {
            report(_observer);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "IP lists: the observer failed");
        }
    }
}
