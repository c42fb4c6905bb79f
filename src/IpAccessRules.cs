using System.Net;

namespace Misadex.IpAccess;

/// <summary>
/// Deciding whether a visitor is allowed, on their address alone.
/// </summary>
/// <remarks>
/// <para>These rules need nobody logged in, so they can be tried out anywhere and
/// tested on their own. The async layer looks up the visitor's account and the
/// gazetteer, then asks here what to do.</para>
/// <para>Two kinds of list are tried: the per-person lists
/// (<see cref="UserAddresses"/>), and the general ones which govern access to the
/// website in general: the switched-on fence and the gazetteer
/// (<see cref="CheckGeneral"/>).</para>
/// <para>The result is a plain <see cref="Verdict"/>, not an HTTP response, so that
/// every surface is free to answer a refusal in its own way.</para>
/// </remarks>
public static class IpAccessRules
{
  /// <summary>
  /// The longest description allowed for a list entry, in characters.
  /// </summary>
  public const int MaxDescriptionLength = 100;

  /// <summary>
  /// Whether <paramref name="address"/> is the address of the computer running the
  /// service.
  /// </summary>
  /// <remarks>
  /// Only tells you that an address is the computer running the service: whether
  /// those people are then let in at all is a matter for the caller, which is why
  /// this answers the same way whatever the application is configured to allow.
  /// </remarks>
  public static bool IsLocalhost(IPAddress address)
  {
    // Normalize can return null for an address it cannot read; such an address is never counted as
    // the local computer, so it is never let in on that ground.
    IPAddress? normal = IpPattern.Normalize(address);
    return normal is not null && IPAddress.IsLoopback(normal);
  }

  /// <summary>
  /// Decides the outcome for a visitor, in one pass.
  /// </summary>
  /// <remarks>
  /// Factored out so that the middleware and a user's own test page judge the same
  /// visitor the same way. <see cref="Verdict.CountryNotAllowed"/> and
  /// <see cref="Verdict.VpnOrDataCentre"/> are decided here too, through
  /// <see cref="CheckGeneral"/>.
  /// </remarks>
  public static Verdict Decide(
    IPAddress address,
    bool localhostAlwaysAllowed,
    UserAddresses? user,
    GeoFence fence,
    IpLists lists,
    bool onSomeUsersList)
  {
    // The person at the console, when the application allows it.
    if (localhostAlwaysAllowed && IsLocalhost(address))
    {
      return Verdict.Allowed;
    }

    // Their own lists decide first when the visitor signed in.
    if (user is not null)
    {
      // Only AllowedByEntry and NotAnApprovedAddress end the decision here; NoDecision falls
      // through to the general lists below.
      switch (CheckUser(address, user.OnlyFromTheseAddresses, user.Patterns))
      {
        case UserAccess.AllowedByEntry:
          return Verdict.Allowed;
        case UserAccess.NotAnApprovedAddress:
          return Verdict.NotAnApprovedAddress;
      }
    }

    // Then the lists which govern access to the website in general. A visitor
    // with no account of their own whose address is on someone's list is let in
    // whatever these say.
    Verdict general = CheckGeneral(address, fence, lists);
    // The override needs all three: a refusal, no signed-in account, and an address found on
    // someone's list. A signed-in visitor whose own lists gave no decision is still held to the
    // general verdict.
    if (general is not Verdict.Allowed && user is null
      && address is not null && onSomeUsersList)
    {
      return Verdict.Allowed;
    }

    return general;
  }

  /// <summary>
  /// What lets a visitor in to one of an application's restricted places.
  /// </summary>
  /// <remarks>
  /// The addresses which may reach that place at all, whoever they are;
  /// <see cref="Verdict.NotAnAddressForThisPath"/> when the visitor's own address
  /// is not of them. The computer running the service is let in when the
  /// application allows it.
  /// </remarks>
  public static Verdict CheckRestrictedPath(
    IPAddress address,
    bool localhostAlwaysAllowed,
    IEnumerable<string> pathAddresses)
  {
    if (localhostAlwaysAllowed && IsLocalhost(address))
    {
      return Verdict.Allowed;
    }

    if (Matches(address, pathAddresses))
    {
      return Verdict.Allowed;
    }

    return Verdict.NotAnAddressForThisPath;
  }

  /// <summary>
  /// Who this application lets in, by the fence and the gazetteer.
  /// </summary>
  /// <remarks>
  /// Nobody is checked here at all while the fence is off, whatever the
  /// gazetteer says. A visitor who cannot be checked
  /// (<see cref="Verdict.CannotCheck"/>) and one the gazetteer places in no country
  /// (<see cref="Verdict.CountryUnknown"/>) are told apart, so that a log or a page
  /// may say which of the two it was.
  /// </remarks>
  public static Verdict CheckGeneral(
    IPAddress address,
    GeoFence fence,
    IpLists lists)
  {
    if (!fence.Enabled)
    {
      return Verdict.Allowed;
    }

    // Normalized once here, so the internal check, the fence's own addresses and the gazetteer
    // lookup all see the same form of the address.
    IPAddress? normal = IpPattern.Normalize(address);
    if (normal is null)
    {
      return Verdict.CannotCheck;
    }

    // An internal address, or one the fence admits outright, is in before the
    // gazetteer is asked about it.
    if (IpLists.IsInternal(normal) || Matches(normal, fence.AllowedAddresses))
    {
      return Verdict.Allowed;
    }

    // Judged against the gazetteer, which has to be loaded by now; without all of
    // its lists the visitor cannot be checked.
    if (!lists.Has(IpListKind.Country)
      || !lists.Has(IpListKind.DataCentre)
      || !lists.Has(IpListKind.Tor))
    {
      return Verdict.CannotCheck;
    }

    IpFacts facts = lists.Lookup(normal);

    // A private relay address is recorded in the gazetteer as a hosting network
    // too, so it is not refused as Tor or as a data centre: only its country is
    // checked.
    if (!facts.IsPrivateRelay)
    {
      // Decided before any country, so that a visitor on the Tor list is refused
      // as such rather than as being in the country their address happens to be
      // gazetted as.
      if (facts.IsTor)
      {
        return Verdict.Tor;
      }

      if (facts.IsDataCentre)
      {
        // Before the country check, so that a visitor coming through a commercial
        // tunnel is told THAT rather than what country the tunnel's own address
        // happens to be in.
        return Verdict.VpnOrDataCentre;
      }
    }

    // Reached by a private relay address, by an ordinary address that is neither Tor nor a data
    // centre, and by nothing else.
    string? country = facts.Country;

    if (country is null)
    {
      // The gazetteer places the address in no country.
      return Verdict.CountryUnknown;
    }

    // The comparison ignores case, so "de" in the configuration matches "DE" from the gazetteer.
    // An empty AllowedCountries refuses every address that reaches this line.
    if (!fence.AllowedCountries.Contains(country, StringComparer.OrdinalIgnoreCase))
    {
      return Verdict.CountryNotAllowed;
    }

    return Verdict.Allowed;
  }

  /// <summary>
  /// Tries one person's own list against an address, which may be <c>null</c>.
  /// </summary>
  /// <remarks>
  /// A visitor whose address cannot be read is simply not on any list: an entry
  /// can only match what it can say about an address. On a list that stops them.
  /// </remarks>
  public static UserAccess CheckUser(
    IPAddress address,
    bool onlyFromTheseAddresses,
    IEnumerable<string> patterns)
  {
    // A pattern entry admits the visitor even when onlyFromTheseAddresses is false; the flag only
    // decides what happens when nothing matches.
    if (Matches(address, patterns))
    {
      return UserAccess.AllowedByEntry;
    }

    return onlyFromTheseAddresses ? UserAccess.NotAnApprovedAddress : UserAccess.NoDecision;
  }

  /// <summary>
  /// Looks for something wrong with a single <see cref="IpEntry"/>, leaving the
  /// rest undecided.
  /// </summary>
  public static EntryProblem? CheckEntry(string ip, string? description)
  {
    // Only the reported address is trimmed, and a null ip becomes "". TryParse below is given the
    // raw string.
    string normal = ip?.Trim() ?? "";

    if (!IpPattern.TryParse(ip, out _, out IpPatternProblem? problem))
    {
      return new EntryProblem(EntryProblemKind.NotAPattern, normal, Pattern: problem);
    }

    if (string.IsNullOrWhiteSpace(description))
    {
      return new EntryProblem(EntryProblemKind.NoDescription, normal);
    }

    // The limit counts characters after trimming, so spaces around the description do not count
    // toward the 100.
    if ((description?.Trim().Length ?? 0) > MaxDescriptionLength)
    {
      return new EntryProblem(EntryProblemKind.DescriptionTooLong, normal);
    }

    return null;
  }

  /// <summary>
  /// Looks over a whole set of entries and says what is wrong with it, if anything.
  /// </summary>
  /// <remarks>
  /// The first faulty entry is reported, then the first duplicate address, and
  /// finally an empty list for someone who may only come from their own addresses,
  /// which would lock them out. Writing is left to the caller.
  /// </remarks>
  public static EntryProblem? CheckEntries(
    IReadOnlyCollection<IpEntry> entries,
    bool onlyFromTheseAddresses = false)
  {
    // Every entry is checked one at a time before duplicates are looked for, so a faulty entry is
    // always reported ahead of a duplicate, even when the duplicate comes first in the list.
    foreach (IpEntry entry in entries)
    {
      EntryProblem? problem = CheckEntry(entry.Ip, entry.Description);
      if (problem is not null)
      {
        return problem;
      }
    }

    // Compared without regard to letter case or surrounding spaces.
    IGrouping<string, IpEntry>? duplicate = entries
      .GroupBy(e => e.Ip.Trim(), StringComparer.OrdinalIgnoreCase)
      .FirstOrDefault(g => g.Count() > 1);
    if (duplicate is not null)
    {
      return new EntryProblem(EntryProblemKind.Duplicate, duplicate.Key);
    }

    // An empty list is a problem only under onlyFromTheseAddresses. Without that flag an empty
    // list simply leaves every visitor to the general rules.
    if (onlyFromTheseAddresses && entries.Count == 0)
    {
      return new EntryProblem(EntryProblemKind.NoAddresses, "");
    }

    return null;
  }

  /// <summary>
  /// Whether someone may be offered editing an account's entries at all.
  /// </summary>
  /// <remarks>
  /// Judges the acting visitor against their own addresses exactly as
  /// <see cref="Decide"/> does, without counting anybody else's list.
  /// </remarks>
  public static Verdict CheckOwnAccess(
    IPAddress actingAddress,
    bool localhostAlwaysAllowed,
    UserAddresses? ownAddresses,
    GeoFence fence,
    IpLists lists)
  {
    // onSomeUsersList is fixed at false, so being on another person's list can never grant the
    // right to edit.
    return Decide(actingAddress, localhostAlwaysAllowed, ownAddresses, fence, lists, onSomeUsersList: false);
  }

  /// <summary>
  /// Whether <paramref name="address"/> matches any of <paramref name="patterns"/>.
  /// </summary>
  /// <remarks>
  /// Patterns which do not read never admit anyone.
  /// </remarks>
  public static bool Matches(IPAddress address, IEnumerable<string> patterns)
  {
    foreach (string pattern in patterns)
    {
      // Lenient, so that an entry which misreads is skipped rather than thrown
      // on: this runs on a path which must not throw.
      if (IpPattern.TryParse(pattern, out IpPattern? parsed) && parsed.Contains(address))
      {
        return true;
      }
    }

    return false;
  }
}
