using System.Security.Claims;
using Misadex.IpAccess.Internal;
using Microsoft.AspNetCore.Http;

namespace Misadex.IpAccess;

/// <summary>
/// Decides who gets to the website and from where.
/// </summary>
/// <remarks>
/// Example:
/// <code>
/// options.IpAccess.RestrictPath("/api/admin", services => [services.GetRequiredService&lt;Addresses&gt;().Office]);
/// </code>
/// </remarks>
public sealed class IpAccessOptions
{
    /// <summary>
    /// The name of the section this reads its configuration from.
    /// </summary>
    public const string SectionName = nameof(IpAccess);

    /// <summary>
    /// The website's name.
    /// </summary>
    public string? ApplicationName { get; set; }

    /// <summary>
    /// The claim that has the address the user came from, when it comes from one instead of
    /// the <see cref="HttpConnection.RemoteIpAddress"/>.
    /// </summary>
    public string? ClientIpClaimType { get; set; }

    /// <summary>
    /// The time zone times are written in.
    /// </summary>
    public string? TimeZoneId { get; set; }

    /// <summary>
    /// How to describe the signed-in user.
    /// </summary>
    public Func<ClaimsPrincipal, string>? DescribeUser { get; set; }

    /// <summary>
    /// Write out something else than the default one instead of the <see cref="TurnedAway"/>,
    /// to have the look the rest of the website has.
    /// </summary>
    public Func<TurnedAway, string>? TurnedAwayPage { get; set; }

    /// <summary>
    /// Whether requests from the local machine are always allowed.
    /// </summary>
    public bool AlwaysAllowLocalhost { get; set; } = true;

    /// <summary>
    /// Paths the rules are not applied to.
    /// </summary>
    public List<string> ExemptPaths { get; set; } = [];

    /// <summary>
    /// The paths that may only be visited from the addresses given for them.
    /// </summary>
    public List<RestrictedPath> RestrictedPaths { get; } = [];

    /// <summary>
    /// Where the lists are downloaded from and how.
    /// </summary>
    public IpListOptions Lists { get; set; } = new();

    /// <summary>
    /// Restrict a path, and what lies below it, to the addresses given.
    /// </summary>
    public IpAccessOptions RestrictPath(
        string path, Func<IServiceProvider, CancellationToken, ValueTask<IEnumerable<string>>> addresses,
        Func<System.Globalization.CultureInfo, string>? reason = null) => 
            Restrict(path, addresses, reason, fromStoredAddresses: false);

    /// <summary>
    /// Each call adds another entry; the same path given twice is kept twice.
    /// </summary>
    private IpAccessOptions Restrict(string path,
        Func<IServiceProvider, CancellationToken, ValueTask<IEnumerable<string>>> addresses,
        Func<System.Globalization.CultureInfo, string>? reason, bool fromStoredAddresses)
    {
        string? problem = PathProblem(path);
        // Checked when registering, so a bad path fails at startup instead of matching too much or
        // nothing.
        if (problem is not null) throw new ArgumentException($"A restricted path {problem}", nameof(path));
        RestrictedPaths.Add(new RestrictedPath(new PathString(path), addresses, reason, fromStoredAddresses));
        return this;
    }

    /// <inheritdoc cref="RestrictPath(string, Func{IServiceProvider, CancellationToken, ValueTask{IEnumerable{string}}}, Func{System.Globalization.CultureInfo, string})"/>
    public IpAccessOptions RestrictPath(
        string path, Func<IServiceProvider, IEnumerable<string>> addresses,
        Func<System.Globalization.CultureInfo, string>? reason = null) =>
            RestrictPath(path, (services, _) => ValueTask.FromResult(addresses(services)), reason);


    /// <inheritdoc cref="IpAccessOptions.RestrictPath(string, Func{IServiceProvider, CancellationToken,ValueTask{IEnumerable{string}}}, Func{System.Globalization.CultureInfo, string})" />
    /// <remarks>
    /// Example:<br/>
    /// <code>RestrictPathToStoredAddresses("/account")</code>
    /// </remarks>
    public IpAccessOptions RestrictPathToStoredAddresses(
        string path, Func<System.Globalization.CultureInfo, string>? reason = null) =>
            Restrict(path, async (services, cancellationToken) =>
            {
                // The cache is looked up on each request rather than at registration, because the
                // provider is not known yet; without it the path gets no addresses.
                StoredRulesCache? cache = services.GetService(typeof(StoredRulesCache)) as StoredRulesCache;
                // The addresses come from the stored policy through the cache, so an edit shows up
                // once SavePolicyAsync clears the cache.
                return cache is null ? [] : (await cache.Policy.GetAsync(cancellationToken)).AddressesOf(path);
            }, reason, fromStoredAddresses: true);

    internal static string? PathProblem(string path)
    {
        // An empty path would cover every request, which would put the whole website behind the
        // path's addresses.
        if (string.IsNullOrWhiteSpace(path)) return "is empty, which would match every request.";
        // PathString requires a leading slash; without one the path could never match a request.
        if (!path.StartsWith('/')) return $"must begin with a slash: \"{path}\".";
        // "/" is refused even with spaces around it, since it too would match every request.
        if (path.Trim() == "/") return "cannot be \"/\", which would match every request.";
        // Spaces are refused rather than trimmed, so the stored path matches what the caller
        // wrote.
        return path != path.Trim() ? $"has spaces around it: \"{path}\"." : null;
    }
}

/// <summary>
/// A path, and what lies below it, that may only be visited from the addresses given for it.
/// </summary>
/// <param name="Path">The path, including what sits below it.</param>
/// <param name="Addresses">The addresses it may be visited from.</param>
/// <param name="Reason">What to say to those turned away.</param>
/// <param name="FromStoredAddresses">Whether <paramref name="Addresses"/> come from the stored policy.</param>
public sealed record RestrictedPath(
    PathString Path, Func<IServiceProvider, CancellationToken, ValueTask<IEnumerable<string>>> Addresses,
    Func<System.Globalization.CultureInfo, string>? Reason, bool FromStoredAddresses = false);

/// <summary>
/// Where the lists are downloaded from and how.
/// </summary>
public sealed class IpListOptions
{
    /// <summary>
    /// Whether the lists are downloaded at all.
    /// </summary>
    public bool Download { get; set; } = true;

    /// <summary>
    /// Where the country database is, <c>{0}</c> is filled in with the month.
    /// </summary>
    public string CountryUrl { get; set; } = "https://download.db-ip.com/free/dbip-country-lite-{0}.mmdb.gz";

    /// <summary>Where the list with the ip addresses the data centre has, one IP per line, is.</summary>
    public string DataCentreUrl { get; set; } = "https://raw.githubusercontent.com/X4BNet/lists_vpn/main/output/datacenter/ipv4.txt";

    /// <summary>Where the tor exits list is, one IP per line.</summary>
    public string TorUrl { get; set; } = "https://check.torproject.org/torbulkexitlist";

    /// <summary>Where the private relay ranges are, as CSV.</summary>
    public string PrivateRelayUrl { get; set; } = "https://mask-api.icloud.com/egress-ip-ranges.csv";

    /// <summary>What to say in the request, these lists are likely to block requests that don't say anything.</summary>
    public string UserAgent { get; set; } = "Misadex.IpAccess";

    /// <summary>The timeout for downloading, in seconds.</summary>
    public int TimeoutSeconds { get; set; } = 300;
}

/// <summary>
/// What the service said to someone trying to get in, everything the page or request refusing them needs,
/// this is what the customisation callback works with.
/// </summary>
/// <param name="Culture">How the client best likes to be answered.</param>
public sealed record TurnedAway(Verdict Verdict, string Reason, string Address, string Time, string Application, System.Globalization.CultureInfo Culture);
