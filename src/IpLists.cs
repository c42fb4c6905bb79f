using System.Net;

namespace Misadex.IpAccess;

/// <summary>
/// The lists of addresses in use, one of each <see cref="IpListKind"/>: what the rules ask about an
/// address.
/// </summary>
/// <remarks>
/// One instance serves the whole application. A list is replaced at once by
/// <see cref="Use"/>, while requests go on reading the one they started with.
/// </remarks>
public sealed class IpLists
{
    /// <summary>The addresses that never leave the local network.</summary>
    private static readonly IPNetwork[] InternalNetworks =
    [
        IPNetwork.Parse("10.0.0.0/8"), IPNetwork.Parse("172.16.0.0/12"), IPNetwork.Parse("192.168.0.0/16"),
        IPNetwork.Parse("169.254.0.0/16"), IPNetwork.Parse("fe80::/10"), IPNetwork.Parse("fc00::/7"),
    ];

    /// <summary>Indexed by <see cref="IpListKind"/>; null where that list is not in use.</summary>
    private readonly IIpList?[] _lists = new IIpList?[Enum.GetValues<IpListKind>().Length];

    /// <summary>Whether a list of that kind is in use.</summary>
    public bool Has(IpListKind kind) => Volatile.Read(ref _lists[(int)kind]) is not null;

    /// <summary>Puts a list in use in place of the one of its kind before.</summary>
    public void Use(IpListKind kind, IIpList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        Volatile.Write(ref _lists[(int)kind], list);
    }

    /// <summary>
    /// What the lists in use say of an address; a list not in use says nothing, and neither is
    /// anything said of no address.
    /// </summary>
    public IpFacts Lookup(IPAddress? address)
    {
        IPAddress? normal = IpPattern.Normalize(address);
        if (normal is null)
        {
            return new IpFacts(null, false, false, false);
        }

        // A Private Relay range names the country its users are in, which the country database
        // cannot know of the relay's own address.
        IpListHit? relay = Find(IpListKind.PrivateRelay, normal);
        return new IpFacts(
            relay?.Country ?? Find(IpListKind.Country, normal)?.Country,
            Find(IpListKind.DataCentre, normal) is not null,
            Find(IpListKind.Tor, normal) is not null,
            relay is not null);
    }

    /// <summary>
    /// Whether the address is one of the computer running the service, or of a private network.
    /// </summary>
    public static bool IsInternal(IPAddress address)
    {
        IPAddress normal = IpPattern.Normalize(address)!;
        return IPAddress.IsLoopback(normal) || InternalNetworks.Any(n => n.Contains(normal));
    }

    private IpListHit? Find(IpListKind kind, IPAddress address) =>
        Volatile.Read(ref _lists[(int)kind])?.Find(address);
}

/// <summary>
/// What the lists in use say of one address.
/// </summary>
/// <param name="Country">
/// The two-letter code of its country: the Private Relay range's own, where it gives one, else the
/// country database's; <c>null</c> when neither knows.
/// </param>
/// <param name="IsDataCentre">Whether it is on the VPN and data-centre list.</param>
/// <param name="IsTor">Whether it is a Tor exit.</param>
/// <param name="IsPrivateRelay">Whether it is an iCloud Private Relay egress.</param>
public sealed record IpFacts(string? Country, bool IsDataCentre, bool IsTor, bool IsPrivateRelay);

/// <summary>
/// An address found in an <see cref="IIpList"/>.
/// </summary>
/// <param name="Country">The country the list gives for it, or <c>null</c> when it gives none.</param>
public sealed record IpListHit(string? Country);

/// <summary>
/// A list could not be downloaded or read; the message says why, to an administrator.
/// </summary>
public sealed class IpListException : Exception
{
    public IpListException(string message) : base(message) { }

    public IpListException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// A copy of a list as it was downloaded.
/// </summary>
/// <param name="Version">Which copy it is: the month of a country file, the day of another list.</param>
/// <param name="Content">The list in its published form, unpacked.</param>
public sealed record IpListDownload(string Version, byte[] Content);
