using Microsoft.Extensions.Options;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// The address rules kept in a store, held for a while.
///
/// Every page load asks for them, so they are not read from the store each time; a change
/// reaches the application once the copy held is older than the options' MaxAge.
/// </summary>
internal sealed class StoredRulesCache
{
    public StoredRulesCache(
        IIpAccessPolicyStore                policies,
        IPersonAddressStore                 people,
        IOptions<StoredRulesOptions>        options,
        TimeProvider                        time)
    {
        // A null policy from the store becomes a default one, so callers always get a policy.
        Policy = new CachedRead<IpAccessPolicy>(
            async ct => await policies.ReadAsync(ct) ?? new IpAccessPolicy(),
            time,
            () => options.Value.MaxAge);

        // ToDictionary throws on two entries for the same person, compared ordinally; the read
        // then fails rather than picking one.
        People = new CachedRead<IReadOnlyDictionary<string, PersonAddresses>>(
            async ct => (await people.ListAsync(ct)).ToDictionary(p => p.Person, StringComparer.Ordinal),
            time,
            () => options.Value.MaxAge);
    }

    /// <summary>The policy in use.</summary>
    public CachedRead<IpAccessPolicy> Policy { get; }

    /// <summary>The addresses kept for each person, keyed by the person.</summary>
    public CachedRead<IReadOnlyDictionary<string, PersonAddresses>> People { get; }
}
