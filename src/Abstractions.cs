using Microsoft.AspNetCore.Http;

using System.Security.Claims;

namespace Misadex.IpAccess;

/// <summary>
/// How a request came to be allowed, or to be turned away.
/// </summary>
public enum Verdict
{
    /// <summary>Allowed.</summary>
    Allowed = 0,

    /// <summary>The address is not one that has been approved.</summary>
    NotAnApprovedAddress = 1,

    /// <summary>The address is there, but its country is not allowed.</summary>
    CountryNotAllowed = 2,

    /// <summary>The country of the address is not known.</summary>
    CountryUnknown = 3,

    /// <summary>The address is one used by a VPN or data centre.</summary>
    VpnOrDataCentre = 4,

    /// <summary>The address is on the list of Tor exit addresses.</summary>
    Tor = 5,

    /// <summary>The address could not be checked.</summary>
    CannotCheck = 6,

    /// <summary>The address is not one allowed for this path.</summary>
    NotAnAddressForThisPath = 7,
}

/// <summary>
/// How a person's own addresses decide a request.
/// </summary>
public enum UserAccess
{
    /// <summary>Allowed by one of the person's entries.</summary>
    AllowedByEntry = 0,

    /// <summary>The address is not one of the person's approved addresses.</summary>
    NotAnApprovedAddress = 1,

    /// <summary>The person's addresses make no decision.</summary>
    NoDecision = 2,
}

/// <summary>
/// A reason an address pattern was not accepted.
/// </summary>
public enum IpPatternProblemKind
{
    /// <summary>Nothing was entered.</summary>
    Empty,

    /// <summary>Not written as an address.</summary>
    NotAnAddress,

    /// <summary>A wildcard in a place it cannot be.</summary>
    MisplacedWildcard,

    /// <summary>Wildcards written without an address at all.</summary>
    WildcardAlone,

    /// <summary>Not written as an address with a prefix.</summary>
    NotARange,

    /// <summary>The prefix is longer than the address.</summary>
    PrefixTooLong,

    /// <summary>A range covering every address has nothing to fence out.</summary>
    PrefixZero,

    /// <summary>Bits set after the prefix.</summary>
    BitsAfterPrefix,
}

/// <summary>
/// A list of addresses that is downloaded and kept up to date.
/// </summary>
public enum IpListKind
{
    /// <summary>The list a country's address ranges are read from.</summary>
    Country,

    /// <summary>The VPN and data-centre ranges.</summary>
    DataCentre,

    /// <summary>Tor's exit addresses.</summary>
    Tor,

    /// <summary>iCloud Private Relay's egress ranges.</summary>
    PrivateRelay,
}

/// <summary>
/// A problem found in a set of address entries.
/// </summary>
public enum EntryProblemKind
{
    /// <summary>A row is not an address pattern.</summary>
    NotAPattern,

    /// <summary>A row has no description.</summary>
    NoDescription,

    /// <summary>A description is longer than the limit.</summary>
    DescriptionTooLong,

    /// <summary>A pattern appears more than once.</summary>
    Duplicate,

    /// <summary>There are no addresses at all, where there must be some.</summary>
    NoAddresses,

    /// <summary>A value is not a known country.</summary>
    NotACountry,

    /// <summary>A key is not a path the addresses check.</summary>
    UnknownPath,

    /// <summary>The data changed while it was being entered.</summary>
    ChangedMeanwhile,
}
