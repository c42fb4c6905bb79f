using System.Net;
using System.Security.Claims;

namespace Misadex.IpAccess;

/// <summary>
/// Where the application's geo-fence comes from: which countries a restricted request may be
/// made from.
/// </summary>
public interface IIpAccessSettings
{
    /// <summary>
    /// Read for each restricted request, so an implementation should answer cheaply, as the stored
    /// one does from its cache.
    /// </summary>
    ValueTask<GeoFence> GetGeoFenceAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The policy for addresses in the application.
/// </summary>
public interface IIpAccessPolicyStore
{
    /// <summary>
    /// The policy last saved.
    /// </summary>
    Task<IpAccessPolicy> ReadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saves a policy. The caller is responsible for its being valid: this does no checking.
    /// </summary>
    Task SaveAsync(IpAccessPolicy policy, CancellationToken cancellationToken);
}

/// <summary>
/// The addresses recorded for people.
/// </summary>
public interface IPersonAddressStore
{
    /// <summary>
    /// The addresses recorded for a person, or <c>null</c> when there are none.
    /// </summary>
    Task<PersonAddresses?> ReadAsync(string person, CancellationToken cancellationToken);

    /// <summary>Every person there are addresses recorded for.</summary>
    Task<IReadOnlyList<PersonAddresses>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saves a person's addresses.
    /// </summary>
    /// <remarks>
    /// The caller is responsible for the addresses being valid, as with
    /// <see cref="IIpAccessPolicyStore.SaveAsync"/>.
    /// </remarks>
    Task SaveAsync(PersonAddresses addresses, CancellationToken cancellationToken);

    /// <summary>
    /// Removes a person's addresses.
    /// </summary>
    Task RemoveAsync(string person, CancellationToken cancellationToken);
}

/// <summary>
/// Whether an address is one kept for some person.
/// </summary>
public interface IUserAddressIndex
{
    /// <summary>
    /// True when the address is one kept for some person.
    /// </summary>
    Task<bool> ContainsAsync(IPAddress address, CancellationToken cancellationToken = default);

    /// <summary>Empties what the index holds: to be called when the addresses it was built from
    /// have changed.</summary>
    void Invalidate();
}

/// <summary>
/// Where the addresses kept for people come from, for <see cref="IUserAddressIndex"/>.
/// </summary>
public interface IUserAddressSource
{
    /// <summary>Every address that is kept.</summary>
    Task<IEnumerable<string>> AllAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The addresses kept for a user.
/// </summary>
public interface IUserAddresses
{
    /// <summary>
    /// The addresses kept for the user, or <c>null</c> when there are none or the user cannot be
    /// identified.
    /// </summary>
    ValueTask<UserAddresses?> ForAsync(ClaimsPrincipal user, CancellationToken cancellationToken);
}
