/*
 * Tests the rules on their own: how patterns are parsed, the order of the fence's checks over a
 * fixed set of lists, the pass an anonymous visitor gets from an address on someone's list, and
 * the checks made on entries before they are saved.
 */
using System.Net;
using Misadex.IpAccess.Internal;

namespace Misadex.IpAccess.Tests;

public class RuleTests
{
    /// <summary>DK, with Tor exits and a data centre in it; a relay in DK and one placed by the country file in the US.</summary>
    private static readonly IpLists Lists = Build();

    private static IpLists Build()
    {
        var lists = new IpLists();
        lists.Use(IpListKind.Country, CountryDatabase.Open(ListServer.Country));
        // These ranges carry no country, so they add no country information.
        lists.Use(IpListKind.DataCentre, ListTypeTests.Ranges("85.191.200.0/24", "104.28.0.0/16"));
        lists.Use(IpListKind.Tor, ListTypeTests.Ranges("85.191.200.7/32", "85.191.100.7/32", "104.28.0.7/32", "8.8.8.8/32"));
        lists.Use(IpListKind.PrivateRelay, ListTypeTests.Ranges("104.28.0.0/24 DK", "104.28.1.0/24"));
        return lists;
    }

    [Theory]
    [InlineData("", IpPatternProblemKind.Empty, null)]
    [InlineData("85.191", IpPatternProblemKind.NotAnAddress, null)]
    [InlineData("85.191.12.0040", IpPatternProblemKind.NotAnAddress, null)]
    [InlineData("fe80::1%3", IpPatternProblemKind.NotAnAddress, null)]
    [InlineData("85.*.1.*", IpPatternProblemKind.MisplacedWildcard, null)]
    [InlineData("2a02:aa7::*", IpPatternProblemKind.MisplacedWildcard, null)]
    [InlineData("*.*", IpPatternProblemKind.WildcardAlone, null)]
    [InlineData("85.191.0.0/+16", IpPatternProblemKind.NotARange, null)]
    [InlineData("85.191.0.0/33", IpPatternProblemKind.PrefixTooLong, "32")]
    [InlineData("2a02::/129", IpPatternProblemKind.PrefixTooLong, "128")]
    [InlineData("85.0.0.0/0", IpPatternProblemKind.PrefixZero, null)]
    [InlineData("85.191.12.40/20", IpPatternProblemKind.BitsAfterPrefix, "85.191.0.0/20")]
    public void A_pattern_that_is_no_rule_says_why(string text, IpPatternProblemKind kind, string? detail)
    {
        Assert.False(IpPattern.TryParse(text, out IpPattern? pattern, out IpPatternProblem? problem));
        Assert.Null(pattern);
        // The detail is the suggestion where there is one, otherwise the largest prefix allowed.
        Assert.Equal((kind, detail), (problem!.Kind, problem.Suggestion ?? problem.MaxPrefix?.ToString()));
    }

    [Theory]
    [InlineData("85.191.*", "85.191.200.1", true)]
    [InlineData("85.191.12.*", "85.191.13.1", false)]
    [InlineData("2a02:aa7::/32", "2a02:aa7:ffff::1", true)]
    public void A_wildcard_or_prefix_rule_holds_the_addresses_below_it(string rule, string address, bool contains)
    {
        Assert.Equal(contains, IpPattern.Parse(rule).Contains(IPAddress.Parse(address)));
    }

    [Theory]
    [InlineData("85.191.12.40", Verdict.Allowed)]
    [InlineData("10.0.0.1", Verdict.Allowed)]
    [InlineData("8.8.8.8", Verdict.Allowed)]
    [InlineData("8.8.8.100", Verdict.CountryNotAllowed)]
    [InlineData("85.191.200.7", Verdict.Tor)]
    [InlineData("85.191.200.8", Verdict.VpnOrDataCentre)]
    [InlineData("104.28.0.7", Verdict.Allowed)]
    [InlineData("104.28.1.7", Verdict.CountryNotAllowed)]
    [InlineData("9.9.9.9", Verdict.CountryUnknown)]
    public void The_fence_admits_internal_and_allowed_addresses_then_refuses_Tor_before_data_centres_and_relays_by_country(
        string address, Verdict verdict)
    {
        Assert.Equal(verdict, IpAccessRules.CheckGeneral(IPAddress.Parse(address), new GeoFence(true, ["dk"], ["8.8.8.0/28"]), Lists));
    }

    [Fact]
    public void The_fence_checks_nobody_while_off_and_cannot_check_without_the_country_data_centre_and_Tor_lists()
    {
        IPAddress tor = IPAddress.Parse("85.191.100.7");
        var partial = new IpLists();
        partial.Use(IpListKind.Country, CountryDatabase.Open(ListServer.Country));
        partial.Use(IpListKind.DataCentre, ListTypeTests.Ranges("85.191.200.0/24"));

        Assert.Equal(Verdict.Allowed, IpAccessRules.CheckGeneral(tor, new GeoFence(false, ["DK"], []), Lists));
        // partial has the country list and the data-centre list but neither the Tor list nor the
        // relay list, and that is enough for CannotCheck.
        Assert.Equal(Verdict.CannotCheck, IpAccessRules.CheckGeneral(tor, new GeoFence(true, ["DK"], []), partial));
    }

    [Fact]
    public void Someone_elses_list_lets_in_an_anonymous_visitor_only()
    {
        var fence = new GeoFence(true, ["DK"], []);
        IPAddress us = IPAddress.Parse("8.8.8.100");
        var nowhere = new UserAddresses(true, []);

        // Only an anonymous visitor, given null, is let in through the address being on someone's
        // list; a signed-in person without a list of their own still meets the fence.
        Assert.Equal(Verdict.Allowed, IpAccessRules.Decide(us, false, null, fence, Lists, onSomeUsersList: true));
        Assert.Equal(Verdict.CountryNotAllowed, IpAccessRules.Decide(us, false, UserAddresses.None, fence, Lists, onSomeUsersList: true));
        Assert.Equal(Verdict.CountryNotAllowed, IpAccessRules.Decide(us, false, null, fence, Lists, onSomeUsersList: false));
        // With the second argument true, loopback passes a list that admits nothing; with false,
        // the person's list refuses it even though it is internal.
        Assert.Equal(Verdict.Allowed, IpAccessRules.Decide(IPAddress.IPv6Loopback, true, nowhere, fence, Lists, false));
        Assert.Equal(Verdict.NotAnApprovedAddress, IpAccessRules.Decide(IPAddress.IPv6Loopback, false, nowhere, fence, Lists, false));
    }

    [Fact]
    public void Entries_report_a_faulty_entry_before_a_duplicate_and_an_empty_list_only_where_it_locks_out()
    {
        // The faulty third entry is reported rather than the earlier duplicate.
        Assert.Equal(EntryProblemKind.NotAPattern,
            IpAccessRules.CheckEntries([Site.Entry("85.191.1.1"), Site.Entry("85.191.1.1"), Site.Entry("85.191")])?.Kind);
        // Duplicates are found after trimming and without regard to case.
        Assert.Equal(new EntryProblem(EntryProblemKind.Duplicate, "2a02:aa7::1"),
            IpAccessRules.CheckEntries([Site.Entry("2a02:aa7::1"), Site.Entry(" 2A02:AA7::1 ")]));
        Assert.Equal(EntryProblemKind.DescriptionTooLong,
            IpAccessRules.CheckEntries([new IpEntry { Ip = "85.191.1.1", Description = new string('a', 101) }])?.Kind);
        // The 100-character limit applies after trimming, so 101 characters fail and 100 with
        // spaces around them pass.
        Assert.Null(IpAccessRules.CheckEntries([new IpEntry { Ip = "85.191.1.1", Description = $" {new string('a', 100)} " }]));
        // An empty list is a problem only where it would admit nobody.
        Assert.Equal(EntryProblemKind.NoAddresses, IpAccessRules.CheckEntries([], onlyFromTheseAddresses: true)?.Kind);
        Assert.Null(IpAccessRules.CheckEntries([]));
    }
}
