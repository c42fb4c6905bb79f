namespace Misadex.IpAccess;

/// <summary>
/// Where visitors may come from, as set up in the application's configuration.
/// </summary>
/// <remarks>
/// <para>You can keep people out by <b>where</b> they are, not only by which numbers
/// they use: list the countries you will serve, and everybody outside them gets
/// &quot;restricted services&quot;, even visitors whose numbers look familiar.</para>
/// <para>Two switches give you three ways to run. Leave the fence off and nobody is
/// checked at all, as before. Switch it on with <see cref="AllowedCountries"/> and
/// any number listed in the gazetteer by
/// <see cref="IpListKind.DataCentre"/> rules is turned away as
/// <see cref="Verdict.VpnOrDataCentre"/>. Add <see cref="AllowedAddresses"/> and any address which matches
/// one of them may come from anywhere, so VPN users and roaming staff keep
/// working.</para>
/// <para>Visitors on the computer running the service always get in.</para>
/// </remarks>
/// <param name="Enabled">
/// Whether the fence is switched on at all.
/// </param>
/// <param name="AllowedCountries">
/// The countries, by two-letter code in any letter case, from which visitors
/// may come.
/// </param>
/// <param name="AllowedAddresses">
/// Addresses which may come from outside <see cref="AllowedCountries"/>, in the
/// same format as <see cref="UserAddresses.Patterns"/>.
/// </param>
public sealed record GeoFence(
  bool Enabled,
  IReadOnlyCollection<string> AllowedCountries,
  IReadOnlyCollection<string> AllowedAddresses)
{
  /// <summary>
  /// No fence: nobody is checked against countries, as before.
  /// </summary>
  public static GeoFence Off { get; } =
    new GeoFence(false, Array.Empty<string>(), Array.Empty<string>());
}
