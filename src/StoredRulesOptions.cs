namespace Misadex.IpAccess;

/// <summary>
/// The options a host can set once; every one has a working default.
/// </summary>
public sealed class StoredRulesOptions
{
    /// <summary>
    /// The object id claim that Microsoft Entra ID sends.
    /// </summary>
    public const string EntraObjectIdClaim = "http://schemas.microsoft.com/identity/claims/objectidentifier";

    /// <summary>
    /// The claim that names who is at the other end - by default the Entra
    /// object id. A host whose identity provider sends something else that
    /// lasts would set that claim instead.
    /// </summary>
    public string IdentityClaim { get; set; } = EntraObjectIdClaim;

    /// <summary>
    /// How old a stored list read on demand may be before it is read again.
    /// </summary>
    public TimeSpan MaxAge { get; set; } = TimeSpan.FromMinutes(1);
}
