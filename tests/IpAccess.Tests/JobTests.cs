/*
 * Runs one scenario for each job of the library through Site, which starts a host with the given
 * options, services and settings. A test usually saves rules through IpAccessAdministration, waits
 * with ListsReadyAsync for the lists to be in use, then calls VisitAsync with an address, an
 * optional path and an optional oid, and compares the result with "in" or a verdict's name. Stores
 * such as the access log and the list store are fetched from the host with Get and, where a result
 * may take a moment, polled with Site.Eventually until a condition holds.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;

namespace Misadex.IpAccess.Tests;

/// <summary>One test for each job the library offers, through a host as it joins the library.</summary>
public class JobTests
{
    [Fact]
    public async Task Geo_fence_lets_in_the_allowed_countries_and_refuses_the_rest()
    {
        // /health is exempt, so /health/live further down is let in even from a refused country.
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
        // Both addresses are Danish, but being on the data-centre list or the Tor list refuses
        // them whatever their country.
        Assert.Equal("VpnOrDataCentre", await site.VisitAsync("85.191.200.9"));
        Assert.Equal("Tor", await site.VisitAsync("85.191.100.7"));
        Assert.Equal("in", await site.VisitAsync("104.28.0.5"));
        Assert.Equal("CountryNotAllowed", await site.VisitAsync("104.28.1.5"));
        Assert.Equal("in", await site.VisitAsync("8.8.4.4"));
        // A private-network address and loopback are let in with the fence on.
        Assert.Equal("in", await site.VisitAsync("10.1.2.3"));
        Assert.Equal("in", await site.VisitAsync("127.0.0.1"));
        Assert.Equal("in", await site.VisitAsync("8.8.8.8", "/health/live"));
        // Only the relay address that was let in shows up in the relay days, not the refused
        // 104.28.1.5.
        IReadOnlyList<PrivateRelayDay> relay = await Site.Eventually(
            () => site.Get<IAccessLogStore>().PrivateRelayDaysAsync(7), days => days.Count > 0);
        Assert.Equal(["104.28.0.5"], Assert.Single(relay).Addresses);

        // This second site has no lists in use, so the fence cannot decide, even for a Danish
        // address.
        await using Site noLists = await Site.StartAsync(settings: Site.NoDownload);
        await noLists.Get<IpAccessAdministration>().SavePolicyAsync(new IpAccessPolicy { GeoFencingEnabled = true, AllowedCountries = ["DK"] }, "admin");
        Assert.Equal("CannotCheck", await noLists.VisitAsync("85.191.12.40"));
    }

    [Fact]
    public async Task A_person_with_stored_addresses_comes_only_from_them_and_their_addresses_pass_the_fence()
    {
        await using Site site = await Site.StartAsync();
        IpAccessAdministration admin = site.Get<IpAccessAdministration>();
        await admin.SavePolicyAsync(new IpAccessPolicy { GeoFencingEnabled = true, AllowedCountries = ["DK"] }, "admin");
        await admin.SavePersonAsync(new PersonAddresses
        {
            Person = "anna", Name = "Anna", OnlyFromTheseAddresses = true, Entries = [Site.Entry("8.8.8.8")],
        }, "admin");
        await site.ListsReadyAsync();

        // Her own address takes her past the fence, while a Danish address is refused for her
        // because it is not one of hers.
        Assert.Equal("in", await site.VisitAsync("8.8.8.8", oid: "anna"));
        Assert.Equal("NotAnApprovedAddress", await site.VisitAsync("85.191.12.40", oid: "anna"));
        // An anonymous visitor from an address on someone's list is let in, but another signed-in
        // person, bo, gets the fence's verdict there, and a neighbouring address gets no such
        // pass.
        Assert.Equal("in", await site.VisitAsync("8.8.8.8"));
        Assert.Equal("CountryNotAllowed", await site.VisitAsync("8.8.8.8", oid: "bo"));
        Assert.Equal("CountryNotAllowed", await site.VisitAsync("8.8.8.9"));
    }

    [Fact]
    public async Task Restricted_paths_admit_only_their_addresses_below_them()
    {
        // /ops is restricted in code to one address; /admin takes its addresses from the stored
        // policy saved below.
        await using Site site = await Site.StartAsync(o => o
            .RestrictPath("/ops", _ => ["85.191.1.1"])
            .RestrictPathToStoredAddresses("/admin"));
        var policy = new IpAccessPolicy();
        policy.PathAddresses["/admin"] = [Site.Entry("85.191.2.0/24")];
        // A null result means the policy was saved without a problem.
        Assert.Null(await site.Get<IpAccessAdministration>().SavePolicyAsync(policy, "admin"));

        // Paths below a restricted path are restricted too.
        Assert.Equal("in", await site.VisitAsync("85.191.1.1", "/ops/run"));
        Assert.Equal("NotAnAddressForThisPath", await site.VisitAsync("85.191.2.2", "/ops"));
        Assert.Equal("in", await site.VisitAsync("85.191.2.2", "/admin/users"));
        // /Admin counts as /admin, while /administration is a different path and not restricted.
        Assert.Equal("NotAnAddressForThisPath", await site.VisitAsync("85.191.1.1", "/Admin"));
        Assert.Equal("in", await site.VisitAsync("85.191.1.1", "/administration"));
        // A restricted path has to start with a slash.
        Assert.Throws<ArgumentException>(() => new IpAccessOptions().RestrictPath("admin", _ => ["85.191.1.1"]));
    }

    [Fact]
    public async Task The_turned_away_page_speaks_the_visitors_language_with_the_time_and_the_paths_reason()
    {
        // The fake clock gives 10:00 UTC, which the page shows as 12:00 in Europe/Copenhagen, two
        // hours ahead on that day.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 6, 1, 10, 0, 0, TimeSpan.Zero));
        await using Site site = await Site.StartAsync(o =>
        {
            o.ApplicationName = "Kundeportal";
            o.TimeZoneId = "Europe/Copenhagen";
            o.ClientIpClaimType = "ip";
            // The third argument gives the path's own reason in the visitor's culture, which the
            // page shows as "da-DK: ...".
            o.RestrictPath("/ops", _ => ["85.191.1.1"], culture => culture.Name + ": only from the office");
        }, s => s.AddSingleton<TimeProvider>(time), Site.NoDownload);

        using var request = new HttpRequestMessage(HttpMethod.Get, "/ops");
        request.Headers.Add("X-Ip", "85.191.2.2");
        // Danish carries the default weight 1 against English's 0.5, so the page is in Danish and
        // the culture is da-DK.
        request.Headers.Add("Accept-Language", "en;q=0.5, da");
        using HttpResponseMessage response = await site.Client.SendAsync(request);
        string page = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.True(response.Headers.CacheControl?.NoStore);
        Assert.Contains("Kundeportal kan ikke åbnes fra dit netværk", page);
        Assert.Contains("da-DK: only from the office", page);
        Assert.Contains("<dd>01-06-2026 12:00</dd>", page);
        Assert.Contains("<dd>85.191.2.2</dd>", page);

        // Replacing TurnedAwayPage on the options value affects the next request without a
        // restart; the visit from VisitAsync gets the culture en.
        site.Get<IOptions<IpAccessOptions>>().Value.TurnedAwayPage = p => $"{p.Verdict} {p.Application} {p.Culture.Name}";
        Assert.Equal("NotAnAddressForThisPath Kundeportal en", await site.VisitAsync("85.191.2.2", "/ops"));
        using HttpResponseMessage signedIn = await site.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/ops")
        {
            Headers = { { "X-Ip", "85.191.1.1" }, { "X-Oid", "anna" } },
        });
        // From the one address /ops allows, a request with an oid is let through, and the body
        // carries that address.
        Assert.Equal("in 85.191.1.1", await signedIn.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Refusals_are_written_to_the_access_log_and_found_by_verdict_and_text()
    {
        // The path rule needs no lists, so refusals happen without any download.
        await using Site site = await Site.StartAsync(o => o.RestrictPath("/ops", _ => ["85.191.1.1"]),
            settings: Site.NoDownload);
        await site.VisitAsync("85.191.2.2", "/ops");
        await site.VisitAsync("85.191.3.3", "/ops/run");
        IAccessLogStore log = site.Get<IAccessLogStore>();

        // The log is polled until both refusals are in it.
        Assert.Equal(2, (await Site.Eventually(() => log.LatestBlockedAsync(null, null, 10), r => r.Count == 2)).Count);
        // The text filter is trimmed and matches part of an address, so " 85.191.3 " finds only
        // 85.191.3.3.
        BlockedRequest found = Assert.Single(await log.LatestBlockedAsync(Verdict.NotAnAddressForThisPath, " 85.191.3 ", 10));
        Assert.Equal(("/ops/run", "NotAnAddressForThisPath"), (found.Path, found.Verdict));
        // A verdict with no refusals behind it finds nothing.
        Assert.Empty(await log.LatestBlockedAsync(Verdict.Tor, "", 10));
    }

    [Fact]
    public async Task The_lists_are_downloaded_stored_and_their_stored_copies_used_at_the_next_start()
    {
        var observer = new Observer();
        await using Site site = await Site.StartAsync(services: s => s.AddSingleton<IIpAccessObserver>(observer));
        await site.ListsReadyAsync();
        IIpListStore store = site.Get<IIpListStore>();
        // Once downloaded, all four lists are stored, each without an error.
        IReadOnlyList<StoredIpList> stored = await Site.Eventually(() => store.StatesAsync(default), s => s.Count == 4);

        Assert.All(stored, s => Assert.Equal("", s.LastError));
        // The version of the country file is the current UTC month, as yyyy-MM.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), stored.Single(s => s.Kind == IpListKind.Country).Version);
        Assert.Equal(1002, stored.Single(s => s.Kind == IpListKind.DataCentre).Count);
        Assert.Contains("updated Tor", observer.Said);
        // A check on demand gives true here; in the next site, started with NoDownload, it gives
        // false.
        Assert.True(await site.Get<IpAccessAdministration>().CheckListsNowAsync());

        // The next site shares this store, so its lists come from the stored copies, and the Tor
        // address is known there without a download.
        await using Site next = await Site.StartAsync(services: s => s.AddSingleton(store),
            settings: Site.NoDownload);
        await next.ListsReadyAsync();
        Assert.True(next.Get<IpLists>().Lookup(IPAddress.Parse("85.191.100.7")).IsTor);
        Assert.False(await next.Get<IpAccessAdministration>().CheckListsNowAsync());
    }

    [Fact]
    public async Task The_overview_gives_the_state_of_each_list()
    {
        // tor.txt is taken out of ListServer.Files before the start, so the Tor list cannot be
        // fetched.
        await using Site site = await Site.StartAsync(lists: folder => ListServer.Files.TryRemove(new Uri(folder).AbsolutePath + "/tor.txt", out _));
        IpListOverview overview = site.Get<IpListOverview>();
        // Polled until every list has been checked once, whether or not that worked.
        IReadOnlyList<IpListState> states = await Site.Eventually(() => overview.StatesAsync(), s => s.All(l => l.CheckedAt is not null));

        IpListState tor = states.Single(s => s.Kind == IpListKind.Tor);
        // A list not in use counts as out of date whatever its dates, and the error says why.
        Assert.Equal((false, true, "The Tor list is no longer at 127.0.0.1."), (tor.InUse, tor.OutOfDate, tor.LastError));
        IpListState dataCentre = states.Single(s => s.Kind == IpListKind.DataCentre);
        Assert.Equal((true, false, 1002, ""), (dataCentre.InUse, dataCentre.OutOfDate, dataCentre.Count, dataCentre.LastError));
        // There is one state for each IpListKind, four in all, whether or not that list was
        // downloaded.
        Assert.Equal(4, states.Count);
    }

    [Fact]
    public async Task Administration_saves_the_rules_which_the_middleware_follows_at_once()
    {
        await using Site site = await Site.StartAsync(o => o.RestrictPathToStoredAddresses("/admin"));
        IpAccessAdministration admin = site.Get<IpAccessAdministration>();
        await site.ListsReadyAsync();
        // StoredPaths gives the paths passed to RestrictPathToStoredAddresses.
        Assert.Equal(["/admin"], admin.StoredPaths);
        Assert.True(admin.DownloadsLists);
        // Before any policy is saved the fence is off, so a foreign address is let in.
        Assert.Equal("in", await site.VisitAsync("8.8.8.8"));

        IpAccessPolicy policy = await admin.GetPolicyAsync();
        policy.GeoFencingEnabled = true;
        // Country and address have spaces around them; saving trims both, upper-cases the country
        // and records the saving user as ChangedBy and as CreatedBy of the new entry.
        policy.AllowedCountries = [" dk "];
        policy.PathAddresses["/admin"] = [Site.Entry(" 85.191.2.2 ")];
        Assert.Null(await admin.SavePolicyAsync(policy, "alice"));
        // The saved policy applies to the very next request.
        Assert.Equal("CountryNotAllowed", await site.VisitAsync("8.8.8.8"));
        IpAccessPolicy saved = await admin.GetPolicyAsync();
        Assert.Equal(("alice", "alice", "85.191.2.2", "DK"),
            (saved.ChangedBy, saved.PathAddresses["/admin"][0].CreatedBy, saved.PathAddresses["/admin"][0].Ip, saved.AllowedCountries[0]));

        var anna = new ClaimsPrincipal(new ClaimsIdentity([new Claim("oid", "anna")], "Test"));
        // PersonOf takes the person from the oid claim.
        Assert.Equal("anna", admin.PersonOf(anna));
        Assert.Null(await admin.SavePersonAsync(new PersonAddresses
        {
            Person = "anna", Name = "Anna", OnlyFromTheseAddresses = true, Entries = [Site.Entry("85.191.2.2")],
        }, "alice"));
        Assert.Equal("NotAnApprovedAddress", await site.VisitAsync("85.191.12.40", oid: "anna"));
        Assert.Equal("Anna", Assert.Single(await admin.ListPeopleAsync()).Name);
        // CheckOwnAccessAsync gives in advance the verdict a principal would get: anna's address
        // also passes the /admin list, her other address is not hers, and an anonymous principal
        // at that address is refused by the /admin list.
        Assert.Equal(Verdict.Allowed, await admin.CheckOwnAccessAsync(anna, IPAddress.Parse("85.191.2.2"), path: "/admin/x"));
        Assert.Equal(Verdict.NotAnApprovedAddress, await admin.CheckOwnAccessAsync(anna, IPAddress.Parse("85.191.12.40")));
        Assert.Equal(Verdict.NotAnAddressForThisPath,
            await admin.CheckOwnAccessAsync(new ClaimsPrincipal(), IPAddress.Parse("85.191.12.40"), path: "/admin"));

        // Once she is removed, anna's restriction is gone, so her Danish address is let in again.
        await admin.RemovePersonAsync("anna");
        Assert.Null(await admin.GetPersonAsync("anna"));
        Assert.Equal("in", await site.VisitAsync("85.191.12.40", oid: "anna"));
    }

    [Fact]
    public void Texts_describe_verdicts_and_problems_in_English_and_Danish()
    {
        CultureInfo danish = CultureInfo.GetCultureInfo("da-DK");
        IpPattern.TryParse("10.1.2.3/8", out _, out IpPatternProblem? problem);
        var country = new EntryProblem(EntryProblemKind.NotACountry, "UK") { SuggestedCountry = IpCountries.SuggestionFor("uk") };

        // The application name is trimmed, and with no name the Danish text speaks of this site.
        Assert.Equal("Portal cannot be opened through Tor.", IpAccessText.Describe(Verdict.Tor, " Portal ", Site.English));
        Assert.Equal("Dette websted kan ikke åbnes via Tor.", IpAccessText.Describe(Verdict.Tor, null!, danish));
        Assert.Equal("\"10.1.2.3/8\" har tal efter den faste del. Mente du 10.0.0.0/8?", IpAccessText.Describe(problem!, danish));
        // A NotAPattern entry problem that carries a pattern problem is described as that pattern
        // problem.
        Assert.Equal(IpAccessText.Describe(problem!, Site.English),
            IpAccessText.Describe(new EntryProblem(EntryProblemKind.NotAPattern, "10.1.2.3/8", problem), Site.English));
        Assert.Equal("\"UK\" is not a country code. Did you mean GB (United Kingdom)?", IpAccessText.Describe(country, Site.English));
        // For Allowed, OwnAccess says nothing.
        Assert.Equal("", IpAccessText.OwnAccess(Verdict.Allowed, IPAddress.Loopback, null!, danish));
        // An IPv4-mapped address is shown in its IPv4 form.
        Assert.StartsWith("Ændringen ville lukke dig ude: din nuværende adresse, 8.8.8.8, ville blive afvist. Dette websted kan ikke åbnes fra dette land.",
            IpAccessText.OwnAccess(Verdict.CountryNotAllowed, IPAddress.Parse("::ffff:8.8.8.8"), null!, danish));
        // With no address known, the text says so and does not guess at a verdict.
        Assert.StartsWith("Your current address is not known, so this site cannot tell",
            IpAccessText.OwnAccess(Verdict.CannotCheck, null!, null!, Site.English));
        // Lookup trims the code and ignores its case; GR is known and EL is not.
        Assert.Equal(("Denmark", true, false), (IpCountries.Find(" dk ")?.Name, IpCountries.IsKnown("GR"), IpCountries.IsKnown("EL")));
    }

    [Fact]
    public void Patterns_and_rules_decide_on_an_address_alone()
    {
        // Nothing is in use in these lists.
        var lists = new IpLists();
        UserAddresses office = new IpRestriction { OnlyFromTheseAddresses = true, Entries = [Site.Entry("85.191.*")] }.ToUserAddresses();

        // The IPv4 form and the IPv4-mapped form match each other in both directions.
        Assert.True(IpPattern.Parse("85.191.12.40").Contains(IPAddress.Parse("::ffff:85.191.12.40")));
        Assert.True(IpPattern.Parse("::ffff:85.191.12.40").Contains(IPAddress.Parse("85.191.12.40")));
        Assert.True(IpPattern.Parse("85.191.0.0/16").Contains(IPAddress.Parse("85.191.255.1")));
        // An IPv6 prefix does not hold an IPv4 address.
        Assert.False(IpPattern.Parse("2a02:aa7::/32").Contains(IPAddress.Parse("85.191.0.1")));
        Assert.Throws<FormatException>(() => IpPattern.Parse("85.191"));
        // With the fence off, a person limited to 85.191.* is let in from inside it and refused
        // from outside it.
        Assert.Equal(Verdict.Allowed, IpAccessRules.Decide(IPAddress.Parse("85.191.1.1"), false, office, GeoFence.Off, lists, false));
        Assert.Equal(Verdict.NotAnApprovedAddress, IpAccessRules.Decide(IPAddress.Parse("8.8.8.8"), false, office, GeoFence.Off, lists, false));
        // With the fence on and no lists in use, no decision can be made.
        Assert.Equal(Verdict.CannotCheck, IpAccessRules.CheckGeneral(IPAddress.Parse("8.8.8.8"), new GeoFence(true, ["DK"], []), lists));
        // With false and a pattern that does not match, CheckUser leaves the decision open.
        Assert.Equal(UserAccess.NoDecision, IpAccessRules.CheckUser(IPAddress.Parse("8.8.8.8"), false, ["85.191.*"]));
        // A blank description counts as none.
        Assert.Equal(EntryProblemKind.NoDescription, IpAccessRules.CheckEntry("85.191.1.1", " ")?.Kind);
        Assert.Null(IpAccessRules.CheckEntries([Site.Entry("85.191.1.1")], true));
        UserAddresses person = new PersonAddresses { OnlyFromTheseAddresses = true, Entries = [Site.Entry("85.191.*")] }.ToUserAddresses();
        Assert.True(person.OnlyFromTheseAddresses);
        Assert.Equal(["85.191.*"], person.Patterns);
        // An entry that is no pattern is passed over, and the next one still matches.
        Assert.True(IpAccessRules.Matches(IPAddress.Parse("85.191.9.9"), ["not one", "85.191.9.0/24"]));
    }
}
