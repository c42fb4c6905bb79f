using System.Net;
using System.Net.Sockets;
using System.Text;
using MaxMind.Db;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// Turns the downloaded lists into something <see cref="IpLists"/> can ask of one address.
/// </summary>
internal static class IpListReader
{
    /// <summary>
    /// Too small a list is rejected, not applied: if a site stops listing its ranges, blocking
    /// from an empty list would keep people out.
    /// </summary>
    internal static int MinimumCount(IpListKind kind) => kind switch
    {
        IpListKind.DataCentre => 1000,
        IpListKind.Tor => 100,
        IpListKind.PrivateRelay => 1000,
        _ => 0,
    };

    /// <exception cref="IpListException">The list is empty, unrecognizable or implausibly small.</exception>
    public static IIpList Read(IpListKind kind, byte[] content)
    {
        // Every kind goes through the count check below, so a list that reads fine but is too
        // short is still rejected.
        IIpList list = kind switch
        {
            IpListKind.Country => CountryDatabase.Open(content),
            IpListKind.DataCentre => IpRangeSet.Build(
                Lines(content).Select(line => (Network(line), (string?)null))),
            IpListKind.Tor => IpRangeSet.Build(
                Lines(content).Select(line => (Network(line), (string?)null))),
            IpListKind.PrivateRelay => IpRangeSet.Build(
                Lines(content).Select(PrivateRelayRange)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

        // The country database counts 0 and its minimum is 0, so this check always lets it
        // through; it is checked when it is opened.
        if (list.Count < MinimumCount(kind))
        {
            throw new IpListException(
                $"The {kind} list has only {list.Count} ranges, fewer than the " +
                $"{MinimumCount(kind)} expected. It was not used.");
        }

        return list;
    }

    /// <summary>
    /// Blank lines and # comments are skipped.
    /// </summary>
    private static IEnumerable<string> Lines(byte[] content)
    {
        // Splitting on '\n' and trimming also takes the '\r' off CRLF lines.
        return Encoding.UTF8.GetString(content)
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'));
    }

    /// <summary>The range of a line, with its upper-cased country if the line has one.</summary>
    private static (System.Net.IPNetwork Network, string? Country) PrivateRelayRange(string line)
    {
        string[] part = line.Split(',');
        // Only a two-letter second field is taken as a country; anything else gives null, and
        // fields after the second are ignored.
        string? country = part.Length > 1 && part[1].Length == 2
            ? part[1].ToUpperInvariant()
            : null;

        return (Network(part[0]), country);
    }

    /// <exception cref="IpListException">The text is not an address, with an optional /prefix.</exception>
    private static IPNetwork Network(string text)
    {
        if (text.Contains('/'))
        {
            int at = text.IndexOf('/');

            // A line that has a '/' but does not parse falls through to the error below.
            if (IPAddress.TryParse(text[..at], out IPAddress? address)
                && int.TryParse(text[(at + 1)..], out int prefix))
            {
                // 32 for IPv4 and 128 for IPv6, the widest prefix allowed.
                int bits = address.GetAddressBytes().Length * 8;
                if (prefix < 0 || prefix > bits)
                {
                    throw new IpListException(
                        $"The list has a range with /{prefix}. It was not used.");
                }

                return new IPNetwork(IpPattern.Mask(address, prefix), prefix);
            }
        }
        else if (IPAddress.TryParse(text, out IPAddress? alone))
        {
            // A bare address is a single-address range: /32 for IPv4, /128 for IPv6.
            return new IPNetwork(alone, alone.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
        }

        throw new IpListException(
            $"The list has a line that is not an address: \"{Shorten(text)}\". It was not used.");
    }

    /// <summary>
    /// Keeps a long line from filling the error message; e.g. 50 characters become the first 40 and
    /// "…".
    /// </summary>
    private static string Shorten(string text) => text.Length > 40 ? text[..40] + "…" : text;
}
