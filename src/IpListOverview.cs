namespace Misadex.IpAccess;

/// <summary>
/// The state of one list, as an administrator's page shows it.
/// </summary>
/// <param name="InUse">Whether a copy of the list is in use.</param>
/// <param name="LastError">Why the last check failed, or "" when it worked.</param>
/// <param name="OutOfDate">
/// Whether the list is not in use, or its copy was downloaded longer ago than
/// <see cref="OldAfter"/>.
/// </param>
public sealed record IpListState(
    IpListKind Kind,
    bool InUse,
    string? Version,
    int Count,
    DateTime? DownloadedAt,
    DateTime? CheckedAt,
    string LastError,
    bool OutOfDate)
{
    /// <summary>
    /// How long after its download a list in use counts as out of date. The country file is
    /// downloaded once a month, and the other lists are stored anew only when they change, so this
    /// is longer than a month.
    /// </summary>
    public static TimeSpan OldAfter { get; } = TimeSpan.FromDays(40);
}

/// <summary>
/// The state of each list, for an administrator's page about them.
/// </summary>
public sealed class IpListOverview
{
    private readonly IpLists _lists;
    private readonly IIpListStore _store;
    private readonly TimeProvider _time;

    public IpListOverview(IpLists lists, IIpListStore store, TimeProvider time)
    {
        _lists = lists;
        _store = store;
        _time = time;
    }

    /// <summary>One state for every kind of list, whether or not a copy of it is stored.</summary>
    public async Task<IReadOnlyList<IpListState>> StatesAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<StoredIpList> stored = await _store.StatesAsync(cancellationToken);
        DateTime now = _time.GetUtcNow().UtcDateTime;

        return Enum.GetValues<IpListKind>().Select(kind =>
        {
            StoredIpList? list = stored.FirstOrDefault(s => s.Kind == kind);
            bool inUse = _lists.Has(kind);
            // The rule the update job reports lists out of date by.
            bool outOfDate = !inUse || list?.DownloadedAt is { } at && now - at > IpListState.OldAfter;
            return new IpListState(kind, inUse, list?.Version, list?.Count ?? 0, list?.DownloadedAt,
                list?.CheckedAt, list?.LastError ?? "", outOfDate);
        }).ToList();
    }
}
