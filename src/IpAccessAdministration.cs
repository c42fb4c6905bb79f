using System.Security.Claims;
using Microsoft.Extensions.Options;
using Misadex.IpAccess.Internal;

namespace Misadex.IpAccess;

/// <summary>
/// Lets an administrator change the stored rules: the policy, and the addresses each person
/// may use the website from.
/// </summary>
public sealed class IpAccessAdministration
{
    private readonly IIpAccessPolicyStore _policies;
    private readonly IPersonAddressStore _people;
    private readonly StoredRulesCache _cache;
    private readonly IUserAddressIndex _index;
    private readonly IpLists _lists;
    private readonly IpListUpdateJob _updates;
    private readonly IOptions<IpAccessOptions> _options;
    private readonly IOptions<StoredRulesOptions> _stored;
    private readonly TimeProvider _time;

    internal IpAccessAdministration(
        IIpAccessPolicyStore policies,
        IPersonAddressStore people,
        StoredRulesCache cache,
        IUserAddressIndex index,
        IpLists lists,
        IpListUpdateJob updates,
        IOptions<IpAccessOptions> options,
        IOptions<StoredRulesOptions> stored,
        TimeProvider time)
    {
        _stored = stored;
        _policies = policies;
        _people = people;
        _cache = cache;
        _index = index;
        _lists = lists;
        _updates = updates;
        _options = options;
        _time = time;
    }

    /// <summary>
    /// The paths, when <see cref="IpAccessOptions.RestrictPathToStoredAddresses"/> has been used, what
    /// the user interface lists.
    /// </summary>
    public IReadOnlyList<string> StoredPaths => [.. _options.Value.RestrictedPaths
        .Where(p => p.FromStoredAddresses).Select(p => p.Path.Value)];

    /// <summary>
    /// Whether the application downloads the lists at all.
    /// </summary>
    public bool DownloadsLists => _options.Value.Lists.Download;

    /// <summary>
    /// The person the user's stored addresses are kept under.
    /// </summary>
    public string? PersonOf(ClaimsPrincipal user) => StoredUserAddresses.IdentityOf(user, _stored.Value);

    /// <summary>
    /// The policy to edit.
    /// </summary>
    public async Task<IpAccessPolicy> GetPolicyAsync(CancellationToken cancellationToken = default) =>
        await _policies.ReadAsync(cancellationToken) ?? new IpAccessPolicy();

    /// <summary>
    /// Save a policy, null if that was all fine.
    /// </summary>
    public async Task<EntryProblem?> SavePolicyAsync(
        IpAccessPolicy policy, string changedBy, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(changedBy);

        IReadOnlyList<string> paths = StoredPaths;
        List<string> keys = [.. policy.PathAddresses.Keys];
        // Path keys are compared without regard to case, so "/Account" and "/account" count as the
        // same path and the second is reported as a duplicate.
        if (keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } taken)
            return new EntryProblem(EntryProblemKind.Duplicate, "", null, taken.Key);

        // Only paths registered through RestrictPathToStoredAddresses can carry stored addresses;
        // any other key is refused rather than kept unused.
        if (keys.FirstOrDefault(k => !paths.Contains(k, StringComparer.OrdinalIgnoreCase)) is { } unknown)
            return new EntryProblem(EntryProblemKind.UnknownPath, "", null, unknown);

        // Work on a copy so the caller's policy is left as it was when a problem is returned.
        IpAccessPolicy toSave = policy.Copy();
        // Codes are trimmed and upper-cased before checking, so " de " and "DE" become one entry,
        // and blank entries are dropped.
        toSave.AllowedCountries = toSave.AllowedCountries
            .Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct().ToList();
        if (toSave.AllowedCountries.FirstOrDefault(c => !IpCountries.IsKnown(c)) is { } bad)
            return new EntryProblem(EntryProblemKind.NotACountry, bad, null) { SuggestedCountry = IpCountries.SuggestionFor(bad) };

        if (IpAccessRules.CheckEntries(toSave.AllowedAddresses) is { } problem)
            return problem;

        // The first bad path list ends the save, with the path added so the problem can be shown
        // beside it.
        foreach ((string path, List<IpEntry> entries) in toSave.PathAddresses)
            if (IpAccessRules.CheckEntries(entries) is { } pathProblem)
                return pathProblem with { Path = path };

        // Optimistic check: the caller's ChangedAt must equal the stored one, otherwise someone
        // saved in between and their name is reported. With nothing stored yet, any ChangedAt
        // passes.
        IpAccessPolicy? previous = await _policies.ReadAsync(cancellationToken);
        if (previous is not null && previous.ChangedAt != policy.ChangedAt)
            return new EntryProblem(EntryProblemKind.ChangedMeanwhile, previous.ChangedBy, null);

        // One time for the whole save, so every new entry and the policy carry the same moment.
        DateTime now = _time.GetUtcNow().UtcDateTime;
        Stamp(toSave.AllowedAddresses, changedBy, now);
        foreach (List<IpEntry> entries in toSave.PathAddresses.Values)
            Stamp(entries, changedBy, now);

        toSave.ChangedBy = changedBy;
        toSave.ChangedAt = now;
        await _policies.SaveAsync(toSave, cancellationToken);
        // The cache is cleared only after the store has saved, so a reader cannot refill it with
        // the old policy.
        _cache.Policy.Invalidate();
        return null;
    }

    /// <summary>
    /// The people and the addresses they can use, name order.
    /// </summary>
    public async Task<IReadOnlyList<PersonAddresses>> ListPeopleAsync(CancellationToken cancellationToken = default) =>
        [.. (await _people.ListAsync(cancellationToken)).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// One person's list, null when they have none.
    /// </summary>
    public Task<PersonAddresses?> GetPersonAsync(string person, CancellationToken cancellationToken = default) =>
        _people.ReadAsync(person, cancellationToken);

    /// <summary>
    /// Save one person's list, null if that was all fine: a list with no entries that does not limit
    /// the person to its addresses is removed instead.
    /// </summary>
    public async Task<EntryProblem?> SavePersonAsync(
        PersonAddresses addresses, string changedBy, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        ArgumentException.ThrowIfNullOrWhiteSpace(addresses.Person);
        ArgumentNullException.ThrowIfNull(changedBy);

        // The copy is trimmed and saved; the caller's object keeps its own values.
        PersonAddresses toSave = addresses.Copy();
        toSave.Person = toSave.Person.Trim();

        if (IpAccessRules.CheckEntries(toSave.Entries, toSave.OnlyFromTheseAddresses) is { } problem)
            return problem;

        PersonAddresses? previous = await _people.ReadAsync(toSave.Person, cancellationToken);
        // Compared with the untrimmed caller's ChangedAt. When nothing is stored, previous is null
        // and this passes only if the caller's ChangedAt is null too, so a new list cannot
        // overwrite one added meanwhile.
        if (previous?.ChangedAt != addresses.ChangedAt)
            return new EntryProblem(EntryProblemKind.ChangedMeanwhile, previous?.ChangedBy ?? "", null);

        // An empty list that does not limit the person says nothing, so it is removed rather than
        // stored; the changed-meanwhile check has already run.
        if (toSave.Entries.Count == 0 && !toSave.OnlyFromTheseAddresses)
        {
            await RemovePersonAsync(toSave.Person, cancellationToken);
            return null;
        }

        DateTime now = _time.GetUtcNow().UtcDateTime;
        Stamp(toSave.Entries, changedBy, now);
        toSave.ChangedBy = changedBy;
        toSave.ChangedAt = now;

        await _people.SaveAsync(toSave, cancellationToken);
        // Both the cached people and the address index read the stored lists, so both must be
        // cleared after any save or removal.
        InvalidatePeople();
        return null;
    }

    /// <summary>Remove one person's list.</summary>
    public async Task RemovePersonAsync(string person, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(person);
        // Trimmed the same way as on save, so the key matches the stored one.
        await _people.RemoveAsync(person.Trim(), cancellationToken);
        InvalidatePeople();
    }

    /// <summary>
    /// Whether this person would make it to the website from the address, to show them in their own
    /// pages without changing anything, <paramref name="policy"/> and <paramref name="person"/> save
    /// refetching them for a page that has just read them.
    /// </summary>
    public async Task<Verdict> CheckOwnAccessAsync(
        ClaimsPrincipal acting, System.Net.IPAddress? actingAddress, IpAccessPolicy? policy = null,
        PersonAddresses? person = null, string? path = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(acting);
        string? actingPerson = PersonOf(acting);

        IpAccessPolicy newPolicy = policy ?? await GetPolicyAsync(cancellationToken);
        // The passed-in person is used only when it belongs to the acting user, compared after
        // trimming; otherwise their own list is read. A user with no identity has no list.
        PersonAddresses? own = person is not null && actingPerson is not null && person.Person.Trim() == actingPerson
            ? person : actingPerson is null ? null : await _people.ReadAsync(actingPerson, cancellationToken);

        Verdict verdict = IpAccessRules.CheckOwnAccess(
            actingAddress, _options.Value.AlwaysAllowLocalhost, own?.ToUserAddresses() ?? UserAddresses.None,
            newPolicy.ToGeoFence(), _lists);
        // A path restriction is checked only after the general rules allow the address, and only
        // when a path is given.
        if (verdict != Verdict.Allowed || path is null) return verdict;

        RestrictedPath? restricted = _options.Value.RestrictedPaths.FirstOrDefault(
            p => p.FromStoredAddresses && new Microsoft.AspNetCore.Http.PathString(path).StartsWithSegments(p.Path));
        return restricted is null ? verdict : IpAccessRules.CheckRestrictedPath(
            actingAddress, _options.Value.AlwaysAllowLocalhost, newPolicy.AddressesOf(restricted.Path.Value));
    }

    /// <summary>
    /// Check whether the lists behind this have moved on since they were downloaded.
    /// </summary>
    public Task<bool> CheckListsNowAsync(CancellationToken cancellationToken = default) =>
        _updates.CheckNowAsync(cancellationToken);

    private void InvalidatePeople()
    {
        _cache.People.Invalidate();
        _index.Invalidate();
    }

    /// <summary>
    /// Entries are trimmed in place; Created and CreatedBy are set only once, for entries that have
    /// never been stamped, so existing ones keep their first author and time.
    /// </summary>
    private static void Stamp(List<IpEntry> entries, string changedBy, DateTime now)
    {
        foreach (IpEntry entry in entries)
        {
            entry.Ip = entry.Ip.Trim();
            entry.Description = entry.Description.Trim();
            if (entry.Created == default)
            {
                entry.Created = now;
                entry.CreatedBy = changedBy;
            }
        }
    }
}
