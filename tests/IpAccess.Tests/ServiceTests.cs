/*
 * These tests start a real test host through Site for each case and dispose it with await using.
 * Most of them swap in a FakeTimeProvider, so saves, list ages and daily reports move only when a
 * test advances the clock. The administration tests call IpAccessAdministration directly and read
 * back the EntryProblem it returns. The access-log and list tests send requests through VisitAsync
 * or change the files the site downloads, then check what the Observer recorded.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using Misadex.IpAccess.Internal;

namespace Misadex.IpAccess.Tests;

/// <summary>The refusals and error paths of the administration, the access log and the update job.</summary>
public class ServiceTests
{
    /// <summary>
    /// A new fake clock for each test keeps one test's advances out of the others. Its start month
    /// decides which monthly country file names the tests expect.
    /// </summary>
    private static FakeTimeProvider Clock() => new(new DateTimeOffset(2026, 12, 3, 8, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task A_policy_is_refused_for_a_bad_country_an_unknown_path_a_bad_entry_or_a_newer_save()
    {
        FakeTimeProvider time = Clock();
        await using Site site = await Site.StartAsync(o => o.RestrictPathToStoredAddresses("/admin"),
            s => s.AddSingleton<TimeProvider>(time), Site.NoDownload);
        IpAccessAdministration admin = site.Get<IpAccessAdministration>();
        var unknown = new IpAccessPolicy();
        unknown.PathAddresses["/account"] = [];
        var badEntry = new IpAccessPolicy();
        badEntry.PathAddresses["/ADMIN"] = [Site.Entry("85.191.1.1/8")];

        // " uk" is reported trimmed and upper-cased as "UK", with GB suggested. "dk" is accepted,
        // so the refusal comes from the second entry.
        EntryProblem? uk = await admin.SavePolicyAsync(new IpAccessPolicy { AllowedCountries = ["dk", " uk"] }, "alice");
        Assert.Equal((EntryProblemKind.NotACountry, "UK", "GB"), (uk?.Kind, uk?.Ip, uk?.SuggestedCountry?.Code));
        Assert.Equal((EntryProblemKind.UnknownPath, "/account"), await admin.SavePolicyAsync(unknown, "alice") is { } p1 ? (p1.Kind, p1.Path) : default);
        EntryProblem? bad = await admin.SavePolicyAsync(badEntry, "alice");
        Assert.Equal((EntryProblemKind.NotAPattern, "/ADMIN", IpPatternProblemKind.BitsAfterPrefix), (bad?.Kind, bad?.Path, bad?.Pattern?.Kind));

        Assert.Null(await admin.SavePolicyAsync(new IpAccessPolicy(), "alice"));
        // Alice's copy is read right after her own save, before bob changes anything.
        IpAccessPolicy alices = await admin.GetPolicyAsync();
        // The clock moves on a minute before bob saves.
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Null(await admin.SavePolicyAsync(await admin.GetPolicyAsync(), "bob"));
        // Alice's copy is now older than the stored policy, so her save is refused with
        // ChangedMeanwhile naming bob, the last saver.
        Assert.Equal(new EntryProblem(EntryProblemKind.ChangedMeanwhile, "bob"), await admin.SavePolicyAsync(alices, "alice"));
    }

    [Fact]
    public async Task A_persons_list_is_refused_over_a_newer_save_and_removed_when_empty_and_unrestricting()
    {
        await using Site site = await Site.StartAsync(settings: Site.NoDownload);
        IpAccessAdministration admin = site.Get<IpAccessAdministration>();
        // The padded person key is trimmed, which is why GetPersonAsync("anna") finds it later.
        var anna = new PersonAddresses { Person = " anna ", Name = "Anna", Entries = [Site.Entry("85.191.1.1")] };

        Assert.Null(await admin.SavePersonAsync(anna, "alice"));
        // Saving the same unchanged object a second time counts as stale, and the refusal names
        // alice, who saved it first.
        Assert.Equal(new EntryProblem(EntryProblemKind.ChangedMeanwhile, "alice"), await admin.SavePersonAsync(anna, "bob"));
        // A person limited to their own addresses must have at least one entry.
        Assert.Equal(EntryProblemKind.NoAddresses,
            (await admin.SavePersonAsync(new PersonAddresses { Person = "bo", OnlyFromTheseAddresses = true }, "alice"))?.Kind);
        PersonAddresses stored = (await admin.GetPersonAsync("anna"))!;
        stored.Entries.Clear();
        // With no entries and no restriction, the record is removed rather than stored empty.
        Assert.Null(await admin.SavePersonAsync(stored, "alice"));
        Assert.Empty(await admin.ListPeopleAsync());
    }

    [Fact]
    public async Task Bad_settings_stop_the_host_at_start()
    {
        // The host validates options at start, so every bad setting makes StartAsync throw. Here
        // the exempt path lacks its leading slash.
        await Assert.ThrowsAsync<OptionsValidationException>(() => Site.StartAsync(settings: new() { ["IpAccess:ExemptPaths:0"] = "health" }));
        // The exempt path carries a trailing space.
        await Assert.ThrowsAsync<OptionsValidationException>(() => Site.StartAsync(o => o.ExemptPaths.Add("/health ")));
        await Assert.ThrowsAsync<OptionsValidationException>(() => Site.StartAsync(
            services: s => s.Configure<StoredRulesOptions>(o => o.MaxAge = TimeSpan.Zero)));
        await Assert.ThrowsAsync<OptionsValidationException>(() => Site.StartAsync(
            services: s => s.Configure<StoredRulesOptions>(o => o.IdentityClaim = " ")));
    }

    [Fact]
    public async Task The_fiftieth_refusal_from_one_address_within_ten_minutes_warns_once()
    {
        var observer = new Observer();
        await using Site site = await Site.StartAsync(o => o.RestrictPath("/ops", _ => ["85.191.1.1"]),
            s => s.AddSingleton<IIpAccessObserver>(observer), Site.NoDownload);

        // These run on the real clock, so all refusals fall well inside the ten-minute window.
        for (int i = 0; i < 49; i++) await site.VisitAsync("85.191.2.2", "/ops");
        Assert.DoesNotContain(observer.Said, s => s.StartsWith("burst"));
        // The fiftieth refusal is the one that reports the burst, with its count of 50.
        await site.VisitAsync("85.191.2.2", "/ops");
        Assert.Equal(["burst 85.191.2.2 50"], observer.Said);
        // A burst is reported only once: two more refusals, and a first refusal from another
        // address, add nothing.
        for (int i = 0; i < 2; i++) await site.VisitAsync("85.191.2.2", "/ops");
        await site.VisitAsync("85.191.3.3", "/ops");
        Assert.Single(observer.Said);
    }

    [Theory]
    [InlineData(IpListKind.Country, "not a database", "The country list is not an MMDB database. It was not used.")]
    [InlineData(IpListKind.Country, "GeoIP2-City", "The country list is a \"GeoIP2-City\" database, not a country database. It was not used.")]
    [InlineData(IpListKind.Country, "DBIP-Country-Lite", "The country list does not know the country of 8.8.8.8. It was not used.")]
    [InlineData(IpListKind.Tor, "too small", "The Tor list has only 1 ranges, fewer than the 100 expected. It was not used.")]
    public async Task A_download_that_is_no_list_is_refused_and_the_list_in_use_stays(IpListKind kind, string file, string error)
    {
        var observer = new Observer();
        FakeTimeProvider time = Clock();
        await using Site site = await Site.StartAsync(services: s => s.AddSingleton<TimeProvider>(time).AddSingleton<IIpAccessObserver>(observer));
        // The lists served at start must be in use first, so that the refused download has
        // something to leave in place.
        await site.ListsReadyAsync();
        // Next month, when the country file is due again.
        time.Advance(TimeSpan.FromDays(31));
        // The Tor case serves a single line against the 100 ranges expected. The country cases
        // serve zeros, a database of the wrong type, or one that lacks 8.8.8.8.
        if (kind == IpListKind.Tor) ListServer.Put(site.Folder, "tor.txt", ListServer.Lines(["85.191.100.1"]));
        else ListServer.Put(site.Folder, "country.mmdb.gz", ListServer.Gzip(file == "not a database"
            ? new byte[5000] : CountryFile.Write(file, ("85.191.0.0/16", "SE"), ("9.9.9.0/24", "CH"))));

        // The check reports true even though the new file is refused.
        Assert.True(await site.Get<IpAccessAdministration>().CheckListsNowAsync());
        Assert.Equal(error, (await site.Get<IIpListStore>().FindAsync(kind, default))?.LastError);
        Assert.Contains($"failed {kind}: {error}", observer.Said);
        // The address still reads as DK and as a Tor exit, as in the old lists. The refused file
        // would have made it SE, or dropped it from Tor.
        Assert.Equal(new IpFacts("DK", false, true, false), site.Get<IpLists>().Lookup(IPAddress.Parse("85.191.100.7")));
    }

    [Fact]
    public async Task Last_months_country_file_is_used_until_this_months_is_out()
    {
        FakeTimeProvider time = Clock();
        string folder = "";
        // The lists callback runs before the options are read, so folder is already set when
        // CountryUrl is built. At first only last month's file exists.
        await using Site site = await Site.StartAsync(o => o.Lists.CountryUrl = folder + "/country-{0}.mmdb",
            s => s.AddSingleton<TimeProvider>(time),
            lists: f => ListServer.Put(folder = f, "country-2026-11.mmdb", ListServer.Country));
        IIpListStore store = site.Get<IIpListStore>();

        Assert.Equal("2026-11", (await Site.Eventually(() => store.FindAsync(IpListKind.Country, default), s => s is not null))?.Version);
        ListServer.Put(folder, "country-2026-12.mmdb", CountryFile.Write("DBIP-Country-Lite", ("8.8.8.0/24", "US"), ("85.192.0.0/16", "DK")));
        // Each poll advances a day until the update job fetches this month's file.
        StoredIpList? country = await Site.Eventually(async () =>
        {
            time.Advance(TimeSpan.FromDays(1));
            return await store.FindAsync(IpListKind.Country, default);
        }, s => s?.Version == "2026-12");
        Assert.Equal("2026-12", country?.Version);
    }

    [Fact]
    public async Task Lists_gone_out_of_date_are_reported_once_a_day()
    {
        FakeTimeProvider time = Clock();
        var observer = new Observer();
        await using Site site = await Site.StartAsync(services: s => s.AddSingleton<TimeProvider>(time).AddSingleton<IIpAccessObserver>(observer));
        await site.ListsReadyAsync();
        IpListUpdateJob job = site.Get<IpListUpdateJob>();

        // Just after the download, the Tor list is not yet out of date.
        await job.ReportOutOfDateAsync(default);
        Assert.DoesNotContain("old Tor", observer.Said);
        time.Advance(TimeSpan.FromDays(41));
        await job.ReportOutOfDateAsync(default);
        // A second check on the same day reports nothing more.
        await job.ReportOutOfDateAsync(default);
        Assert.Single(observer.Said, "old Tor");
        time.Advance(TimeSpan.FromDays(1));
        // A day later, the same out-of-date list is reported again.
        await job.ReportOutOfDateAsync(default);
        Assert.Equal(2, observer.Said.Count(s => s == "old Tor"));
    }
}
