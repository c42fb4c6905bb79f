using System.Collections.Concurrent;

namespace Misadex.IpAccess;

/// <summary>
/// One list's stored copy, and how its downloads went.
/// </summary>
public sealed class StoredIpList
{
    public IpListKind Kind { get; set; }

    /// <summary>Which copy is stored, as the source named it.</summary>
    public string? Version { get; set; }

    /// <summary>The hash of the unpacked copy, to tell a changed one from the same.</summary>
    public string? Sha256 { get; set; }

    /// <summary>The copy itself, gzipped; empty when no copy has been stored.</summary>
    public byte[] Content { get; set; } = [];

    /// <summary>How many ranges the copy holds.</summary>
    public int Count { get; set; }

    public DateTime? DownloadedAt { get; set; }

    /// <summary>When the source was last asked for a newer copy, whether or not that worked.</summary>
    public DateTime? CheckedAt { get; set; }

    /// <summary>Why the last check failed, or "" when it worked.</summary>
    public string LastError { get; set; } = "";

    internal StoredIpList Copy() => new()
    {
        Kind = Kind,
        Version = Version,
        Sha256 = Sha256,
        Content = [.. Content],
        Count = Count,
        DownloadedAt = DownloadedAt,
        CheckedAt = CheckedAt,
        LastError = LastError
    };
}

/// <summary>
/// For the tests and simple uses: the lists kept in memory, so they are downloaded again when the
/// application starts; copied across the boundary as a database would copy them.
/// </summary>
public sealed class InMemoryIpListStore : IIpListStore
{
    private readonly ConcurrentDictionary<IpListKind, StoredIpList> _lists = new();

    public Task<StoredIpList?> FindAsync(IpListKind kind, CancellationToken cancellationToken)
    {
        return Task.FromResult(_lists.TryGetValue(kind, out StoredIpList? list) ? list.Copy() : null);
    }

    public Task SaveAsync(StoredIpList list, CancellationToken cancellationToken)
    {
        _lists[list.Kind] = list.Copy();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<StoredIpList>> StatesAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<StoredIpList>>(_lists.Values.Select(l => l.Copy()).ToList());
    }
}
