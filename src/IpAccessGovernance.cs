using System.Collections.Concurrent;

namespace Misadex.IpAccess;

/// <summary>
/// The rules an administrator keeps as the site's rather than as code. Edited
/// as a whole: few people, occasionally, one at a time.
/// </summary>
public sealed class IpAccessPolicy
{
    /// <summary>
    /// Geo-fencing - off until somebody enables it; while off,
    /// <see cref="AllowedCountries"/> is kept as written.
    /// </summary>
    public bool GeoFencingEnabled { get; set; }

    public List<string> AllowedCountries { get; set; } = [];

    public List<IpEntry> AllowedAddresses { get; set; } = [];

    /// <summary>
    /// Per-path address restrictions, keyed by path (case-insensitively) - the
    /// same row shape as AllowedAddresses.
    /// </summary>
    public Dictionary<string, List<IpEntry>> PathAddresses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string ChangedBy { get; set; } = "";

    public DateTime? ChangedAt { get; set; }

    /// <summary>
    /// Lists are copied, so later edits to this policy do not change a fence already handed out.
    /// </summary>
    public GeoFence ToGeoFence() => new(
        GeoFencingEnabled,
        AllowedCountries.ToList(),
        AllowedAddresses.Select(e => e.Ip).ToList());

    /// <summary>
    /// The addresses an administrator has allowed at one path, in the order
    /// kept - empty when none are.
    /// </summary>
    public IReadOnlyList<string> AddressesOf(string path)
    {
        return PathAddresses.TryGetValue(path, out List<IpEntry>? entries)
            ? entries.Select(e => e.Ip).ToList()
            : [];
    }

    /// <summary>
    /// A fully independent copy - rows included, so that nobody still holding
    /// the result of an earlier read can change what the next read returns.
    /// </summary>
    public IpAccessPolicy Copy()
    {
        // Rows are copied one by one, not shared, so a caller editing an entry of its copy cannot
        // reach the stored one.
        return new()
        {
            GeoFencingEnabled = GeoFencingEnabled,
            AllowedCountries = AllowedCountries.ToList(),
            AllowedAddresses = AllowedAddresses.Select(StoredRuleCopies.Copy).ToList(),
            PathAddresses = PathAddresses.ToDictionary(
                p => p.Key,
                p => p.Value.Select(StoredRuleCopies.Copy).ToList(),
                StringComparer.OrdinalIgnoreCase),
            ChangedBy = ChangedBy,
            ChangedAt = ChangedAt
        };
    }
}

/// <summary>
/// The addresses one person is allowed from, as an administrator keeps them -
/// the same row shape as the policy's address rules.
/// </summary>
public sealed class PersonAddresses
{
    /// <summary>The person's id as text - the store's key.</summary>
    public string Person { get; set; } = "";

    /// <summary>The name as the person appears, kept with the rows.</summary>
    public string Name { get; set; } = "";

    /// <summary>Whether the person may come in only from these addresses.</summary>
    public bool OnlyFromTheseAddresses { get; set; }

    /// <summary>The addresses themselves, in the order kept.</summary>
    public List<IpEntry> Entries { get; set; } = [];

    public string ChangedBy { get; set; } = "";

    public DateTime? ChangedAt { get; set; }

    /// <summary>The stored rows as a <see cref="UserAddresses"/>.</summary>
    public UserAddresses ToUserAddresses()
    {
        return new(OnlyFromTheseAddresses, Entries.Select(e => e.Ip).ToList());
    }

    public PersonAddresses Copy() => new()
    {
        Person = Person,
        Name = Name,
        OnlyFromTheseAddresses = OnlyFromTheseAddresses,
        Entries = Entries.Select(StoredRuleCopies.Copy).ToList(),
        ChangedBy = ChangedBy,
        ChangedAt = ChangedAt
    };
}

internal static class StoredRuleCopies
{
    public static IpEntry Copy(IpEntry e) => new()
    {
        Ip = e.Ip,
        Description = e.Description,
        CreatedBy = e.CreatedBy,
        Created = e.Created
    };
}

/// <summary>
/// For the tests and simple uses: one document, remembered between calls, and
/// copied across the boundary as a database would copy it.
/// </summary>
public sealed class InMemoryIpAccessPolicyStore : IIpAccessPolicyStore
{
    private IpAccessPolicy? _policy;

    public Task<IpAccessPolicy?> ReadAsync(CancellationToken cancellationToken)
    {
        // Copied on the way out and on the way in, so neither a reader nor the saver holds the
        // stored instance.
        return Task.FromResult(Volatile.Read(ref _policy)?.Copy());
    }

    public Task SaveAsync(IpAccessPolicy policy, CancellationToken cancellationToken)
    {
        // The whole document is replaced at once; concurrent savers overwrite each other and the
        // last write wins.
        Volatile.Write(ref _policy, policy.Copy());
        return Task.CompletedTask;
    }
}

public sealed class InMemoryPersonAddressStore : IPersonAddressStore
{
    private readonly ConcurrentDictionary<string, PersonAddresses> _people = new(StringComparer.Ordinal);

    public Task<PersonAddresses?> ReadAsync(string person, CancellationToken cancellationToken)
    {
        // Person ids are compared ordinally, so ids that differ only by case are different people.
        return Task.FromResult(_people.TryGetValue(person, out PersonAddresses? e) ? e.Copy() : null);
    }

    public Task<IReadOnlyList<PersonAddresses>> ListAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<PersonAddresses>>(_people.Values.Select(p => p.Copy()).ToList());
    }

    public Task SaveAsync(PersonAddresses addresses, CancellationToken cancellationToken)
    {
        // The key is the Person inside the row, so saving a row with a changed Person adds a new
        // entry and leaves the old one.
        _people[addresses.Person] = addresses.Copy();
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string person, CancellationToken cancellationToken)
    {
        _people.TryRemove(person, out _);
        return Task.CompletedTask;
    }
}
