/*
 * Tests the range set behind the lists and the IpLists built on it: finding the innermost range
 * for an address across both families, which list supplies the country, and which addresses count
 * as internal.
 */
using System.Net;
using Misadex.IpAccess.Internal;

namespace Misadex.IpAccess.Tests;

public class ListTypeTests
{
    /// <summary>
    /// Each line is a network, optionally followed by a country after one space.
    /// </summary>
    internal static IpRangeSet Ranges(params string[] lines) =>
        IpRangeSet.Build(lines.Select(l => l.Split(' ')).Select(p => (IPNetwork.Parse(p[0]), p.Length > 1 ? p[1] : null)));

    [Theory]
    [InlineData("10.1.2.3", "B")]          // in the /16 nested in the /8
    [InlineData("10.1.2.200", "C")]        // in the /24 beside the /25 inside that /16
    [InlineData("10.2.0.1", "A")]          // past the nested ranges, back in the /8
    [InlineData("10.1.3.1", "B")]
    [InlineData("11.0.0.0", null)]         // in no range
    [InlineData("9.255.255.255", null)]
    [InlineData("::ffff:10.2.0.1", "A")]   // IPv4-mapped
    [InlineData("2001:db8::5", "D")]
    [InlineData("2001:db9::", null)]
    [InlineData("::a01:0203", null)]       // an IPv6 address whose low bits read as 10.1.2.3
    public void A_range_set_finds_the_innermost_range_holding_the_address(string address, string? hit)
    {
        IpRangeSet set = Ranges("10.1.0.0/16 B", "10.0.0.0/8 A", "10.1.2.0/25 B", "10.1.2.128/25 C", "2001:db8::/32 D", "10.1.0.0/16 B");

        // The duplicate /16 is kept, which makes six ranges.
        Assert.Equal(6, set.Count);
        // A hit without a country would read as "", which tells it apart from a miss, read as
        // null.
        Assert.Equal(hit, set.Find(IPAddress.Parse(address)) is { } found ? found.Country ?? "" : null);
    }

    [Fact]
    public void Lookup_takes_the_relay_country_before_the_databases_and_says_nothing_of_a_list_not_in_use()
    {
        var lists = new IpLists();
        IPAddress relay = IPAddress.Parse("104.28.0.9");
        // No list is in use yet, so nothing is known.
        Assert.Equal(new IpFacts(null, false, false, false), lists.Lookup(relay));

        lists.Use(IpListKind.Country, CountryDatabase.Open(CountryFile.Write("DBIP-Country-Lite", ("104.28.0.0/16", "US"), ("8.8.8.0/24", "US"))));
        lists.Use(IpListKind.PrivateRelay, Ranges("104.28.0.0/24 DK", "104.28.1.0/24"));
        lists.Use(IpListKind.Tor, Ranges("104.28.0.9/32"));

        // The relay's DK wins over the country file's US, and the mapped form still finds the Tor
        // /32.
        Assert.Equal(new IpFacts("DK", false, true, true), lists.Lookup(IPAddress.Parse("::ffff:104.28.0.9")));
        // This relay range has no country, so the country file's US is used.
        Assert.Equal(new IpFacts("US", false, false, true), lists.Lookup(IPAddress.Parse("104.28.1.1")));
        Assert.Equal(new IpFacts(null, false, false, false), lists.Lookup(null));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("10.200.1.1", true)]
    [InlineData("172.31.255.255", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.0.1", true)]
    [InlineData("169.254.1.1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("::ffff:192.168.1.1", true)]
    [InlineData("85.191.12.40", false)]
    [InlineData("2a02:aa7::1", false)]
    public void Internal_addresses_are_loopback_and_the_private_ranges(string address, bool isInternal)
    {
        Assert.Equal(isInternal, IpLists.IsInternal(IPAddress.Parse(address)));
    }
}
