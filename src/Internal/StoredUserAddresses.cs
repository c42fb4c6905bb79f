using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// The addresses kept in the store for the signed-in person, found by their identity claim.
/// </summary>
internal sealed class StoredUserAddresses : IUserAddresses
{
    private StoredRulesCache                                cache;
    private IOptions<StoredRulesOptions>                    options;
    private ILogger<StoredUserAddresses>                    logger;

    // Warned once per application run, not once a page.
    private int _warned;

    public StoredUserAddresses(
        StoredRulesCache                                cache,
        IOptions<StoredRulesOptions>                    options,
        ILogger<StoredUserAddresses>                    logger)
    {
        this.cache      = cache;
        this.options    = options;
        this.logger     = logger;
    }

    /// <inheritdoc />
    public async ValueTask<UserAddresses?> ForAsync(ClaimsPrincipal user, CancellationToken cancellationToken)
    {
        var person = IdentityOf(user, options.Value);

        if (person is null)
        {
            // A signed-in person with neither the configured claim nor the oid.
            //
            // This is logged once per run.
            if (user.Identity?.IsAuthenticated is true
                && Interlocked.Exchange(ref _warned, 1) is 0)
            {
                logger.LogWarning(
                    "IP access: a signed-in person ({AuthenticationType}) has no {IdentityClaim} or oid claim, so the addresses kept for people cannot apply to them. Set StoredRulesOptions.IdentityClaim to the claim the sign-in carries.",
                    user.Identity.AuthenticationType, options.Value.IdentityClaim);
            }

            return null;
        }

        // A person with no stored entry gets null, the same as one who cannot be identified.
        return (await cache.People.GetAsync(cancellationToken)).TryGetValue(person, out var own)
                   ? own.ToUserAddresses()
                   : null;
    }

    /// <summary>
    /// Who a person is: their configured claim, or else the oid claim.
    /// </summary>
    internal static string? IdentityOf(ClaimsPrincipal user, StoredRulesOptions options)
    {
        // The configured claim wins over oid; an empty value from either counts as no identity.
        var value = (user.FindFirst(options.IdentityClaim) ?? user.FindFirst("oid"))?.Value;
        return value is { Length: > 0 } ? value : null;
    }
}

/// <summary>
/// Every address kept in the store, for anyone: see <see cref="IUserAddressIndex"/>.
/// </summary>
internal sealed class StoredUserAddressSource : IUserAddressSource
{
    /// <summary>
    /// The addresses come from the same cached people, so the index built from them may lag a
    /// change by up to MaxAge.
    /// </summary>
    private StoredRulesCache cache;
    public StoredUserAddressSource(StoredRulesCache cache)
    {
        this.cache = cache;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<string>> AllAsync(CancellationToken cancellationToken)
        => (await cache.People.GetAsync(cancellationToken)).Values
                                                         .SelectMany(p => p.Entries)
                                                         .Select(e => e.Ip)
                                                         .ToList();
}
