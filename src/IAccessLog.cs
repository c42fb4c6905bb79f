using System.Net;

namespace Misadex.IpAccess;

/// <summary>
/// Where refused requests and Private Relay requests are reported.
/// </summary>
public interface IAccessLog
{
    /// <summary>A request was refused.</summary>
    void Blocked(IPAddress address, string? country, Verdict verdict, string path, string? user);

    /// <summary>A request came through an iCloud Private Relay egress.</summary>
    void PrivateRelay(IPAddress address);
}

/// <summary>
/// The log of the addresses refused access.
/// </summary>
public interface IAccessLogStore
{
    /// <summary>Adds requests to the log.</summary>
    Task AddAsync(IReadOnlyList<BlockedRequest> requests, CancellationToken cancellationToken);

    /// <summary>
    /// Adds a day's count of the requests that came through iCloud Private Relay.
    /// </summary>
    /// <param name="day">The day, as text.</param>
    /// <param name="requests">How many requests came through a Private Relay egress that day.</param>
    /// <param name="addresses">The addresses those came from.</param>
    Task CountPrivateRelayAsync(string day, int requests, IReadOnlyCollection<string> addresses, CancellationToken cancellationToken);

    /// <summary>
    /// The requests most recently refused.
    /// </summary>
    /// <param name="verdict">Only those refused for this reason.</param>
    /// <param name="search">Only those that match this text.</param>
    /// <param name="limit">How many to return.</param>
    Task<IReadOnlyList<BlockedRequest>> LatestBlockedAsync(Verdict? verdict, string? search, int limit,
                                                            CancellationToken cancellationToken = default);

    /// <summary>
    /// The Private Relay counts day by day, the most recent first, and at most
    /// <paramref name="days"/> of them.
    /// </summary>
    Task<IReadOnlyList<PrivateRelayDay>> PrivateRelayDaysAsync(int days, CancellationToken cancellationToken = default);
}
