namespace Misadex.IpAccess;

/// <summary>
/// The copies of the lists of addresses that are kept, and the state of each.
/// </summary>
public interface IIpListStore
{
    /// <summary>The list, or <c>null</c> when there is no copy of it stored.</summary>
    Task<StoredIpList?> FindAsync(IpListKind kind, CancellationToken cancellationToken);

    /// <summary>
    /// Saves a copy of a list together with its state.
    /// </summary>
    Task SaveAsync(StoredIpList list, CancellationToken cancellationToken);

    /// <summary>The state of every list stored.</summary>
    Task<IReadOnlyList<StoredIpList>> StatesAsync(CancellationToken cancellationToken);
}
