namespace Misadex.IpAccess;

/// <summary>
/// What is wrong with an <see cref="IpEntry"/>, as told to the person typing it.
/// </summary>
/// <param name="Kind">
/// What is wrong.
/// </param>
/// <param name="Ip">
/// The address as typed, or &quot;&quot; when no address was given at all.
/// </param>
/// <param name="Pattern">
/// What is wrong with the address when <paramref name="Kind"/> is
/// <see cref="EntryProblemKind.NotAPattern"/>, otherwise <c>null</c>.
/// </param>
/// <param name="Path">
/// The path called for when <paramref name="Kind"/> is
/// <see cref="EntryProblemKind.PathNeedsAReason"/>, otherwise <c>null</c>.
/// </param>
public sealed record EntryProblem(
  EntryProblemKind Kind,
  string Ip,
  IpPatternProblem? Pattern = null,
  string? Path = null)
{
  /// <summary>
  /// The country the address appears to be in, to help the person typing.
  /// </summary>
  /// <remarks>
  /// Only ever set next to
  /// <see cref="EntryProblemKind.NotAPattern"/>: when someone types a country
  /// name, the message can name the two-letter code to use instead.
  /// </remarks>
  public IpCountry? SuggestedCountry { get; init; }
}
