using System.Net;

namespace Misadex.IpAccess.Tests;

/// <summary>One test for each job the library offers, through a host as it joins the library.</summary>
public class JobTests
{
    [Fact]
    public async Task Geo_fence_lets_in_the_allowed_countries_and_refuses_the_rest()
    {
        await using Site site = await Site.StartAsync(o => o.ExemptPaths.Add("/health"));
        await site.Get<IpAccessAdministration>().SavePolicyAsync(new IpAccessPolicy
        {
            GeoFencingEnabled = true,
            AllowedCountries = ["dk"],
            AllowedAddresses = [Site.Entry("8.8.4.0/24")],
        }, "admin");
        await site.ListsReadyAsync();

        Assert.Equal("in", await site.VisitAsync("85.191.12.40"));
        Assert.Equal("CountryNotAllowed", await site.VisitAsync("8.8.8.8"));
        Assert.Equal("CountryUnknown", await site.VisitAsync("9.9.9.9"));
        Assert.Equal("VpnOrDataCentre", await site.VisitAsync("85.191.200.9"));
        Assert.Equal("Tor", await site.VisitAsync("85.191.100.7"));
        Assert.Equal("in", await site.VisitAsync("104.28.0.5"));
        Assert.Equal("CountryNotAllowed", await site.VisitAsync("104.28.1.5"));
        Assert.Equal("in", await site.VisitAsync("8.8.4.4"));
        Assert.Equal("in", await site.VisitAsync("10.1.2.3"));
        Assert.Equal("in", await site.VisitAsync("127.0.0.1"));
        Assert.Equal("in", await site.VisitAsync("8.8.8.8", "/health/live"));
        IReadOnlyList<PrivateRelayDay> relay = await Site.Eventually(
            () => site.Get<IAccessLogStore>().PrivateRelayDaysAsync(7), days => days.Count > 0);
        Assert.Equal(["104.28.0.5"], Assert.Single(relay).Addresses);

        await using Site noLists = await Site.StartAsync(settings: new() { ["IpAccess:Lists:Download"] = "false" });
        await noLists.Get<IpAccessAdministration>().SavePolicyAsync(new IpAccessPolicy { GeoFencingEnabled = true, AllowedCountries = ["DK"] }, "admin");
        Assert.Equal("CannotCheck", await noLists.VisitAsync("85.191.12.40"));
    }
}
