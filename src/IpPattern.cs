using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Misadex.IpAccess;

/// <summary>
/// What is wrong with a written IP rule, with the corrected rule or the
/// longest allowed prefix where one applies.
/// </summary>
public sealed record IpPatternProblem(
    IpPatternProblemKind Kind,
    string Text,
    string? Suggestion = null,
    int? MaxPrefix = null);

/// <summary>
/// A single rule for an IP address.
///
/// A rule is written one of three ways:
///
///  * an exact address      203.0.113.7
///  * a subnet              203.0.113.0/24     (address/prefix)
///  * a range               192.168.1.*        (a trailing wildcard)
///
/// Every rule is one address space - an IPv4 one matches only IPv4 addresses,
/// an IPv6 one only IPv6 - so a range can never start in one and end in the
/// other. An IPv4-mapped IPv6 address (what an IPv6 listener reports for a
/// client really connected over IPv4) is matched as the IPv4 address it is.
///
/// The rule keeps the text as it was written; the bounds are for checking
/// addresses only.
/// </summary>
public sealed class IpPattern
{
    private IpPattern(string text, IPNetwork network)
    {
        Text = text;
        Network = network;
    }

    public string Text { get; }

    /// <summary>
    /// The span of addresses the rule covers: an exact address is one with
    /// all its bits fixed, a range one with its trailing bits open, a subnet
    /// one with its prefix length. All are inclusive at both ends.
    /// </summary>
    public IPNetwork Network { get; }

    /// <summary>
    /// True when <paramref name="address"/> is within this rule. An IPv4-mapped
    /// IPv6 address is matched as the IPv4 address it is; an address of the
    /// other family is not within any rule.
    /// </summary>
    public bool Contains(IPAddress address)
    {
        IPAddress? normalized = Normalize(address);
        return normalized is not null && Network.Contains(normalized);
    }

    /// <summary>
    /// An IPv4-mapped IPv6 address becomes the IPv4 address it is - a client
    /// really connected over IPv6 is still IPv6 and is left alone.
    /// </summary>
    public static IPAddress? Normalize(IPAddress? address)
    {
        return address is { IsIPv4MappedToIPv6: true }
            ? address.MapToIPv4()
            : address;
    }

    public static bool TryParse(
        string? text,
        out IpPattern? pattern)
    {
        return TryParse(text, out pattern, out _);
    }

    /// <summary>
    /// As <see cref="TryParse(string?, out IpPattern)"/>, but on failure says
    /// what was wrong with the rule as an <see cref="IpPatternProblem"/> that
    /// can be phrased for the person. On success the problem is null.
    /// </summary>
    public static bool TryParse(
        string? text,
        out IpPattern? pattern,
        out IpPatternProblem? problem)
    {
        pattern = null;
        problem = null;
        string trimmed = text?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            problem = new(IpPatternProblemKind.Empty, trimmed);
            return false;
        }

        IPNetwork? network = trimmed.Contains('*')
            ? ParseWildcard(trimmed, out problem)
            : trimmed.Contains('/')
                ? ParseCidr(trimmed, out problem)
                : ParseAddress(trimmed) is { } address
                    ? new IPNetwork(address, address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)
                    : null;
        if (network is null)
        {
            // A branch that already set a more exact problem keeps it; only the plain-address
            // branch leaves it null.
            problem ??= new(IpPatternProblemKind.NotAnAddress, trimmed);
            return false;
        }

        // Cleared again so a successful parse never reports a problem left by a branch.
        problem = null;
        pattern = new(trimmed, network.Value);
        return true;
    }

    /// <exception cref="FormatException">The rule is not a valid one.</exception>
    public static IpPattern Parse(string text)
    {
        if (!TryParse(text, out IpPattern? pattern, out IpPatternProblem? problem))
        {
            throw new FormatException(
                IpAccessText.Describe(problem!, CultureInfo.InvariantCulture));
        }

        return pattern!;
    }

    public override string ToString() => Text;

    /// <summary>
    /// A range: one IPv4 address with a trailing wildcard, e.g. 192.168.1.*.
    /// The leading parts must be real and at least one must be left before the
    /// wildcard; a wildcard in an IPv6 address or in a subnet is refused.
    /// </summary>
    private static IPNetwork? ParseWildcard(string text, out IpPatternProblem? problem)
    {
        // Set first so that every early return below reports a misplaced wildcard unless a more
        // exact kind replaces it.
        problem = new(IpPatternProblemKind.MisplacedWildcard, text);
        if (text.Contains(':') || text.Contains('/'))
        {
            return null;
        }

        string[] parts = text.Split('.');
        int wildcard = Array.IndexOf(parts, "*");
        // Every part from the first star on must be a star: "10.*.*" is allowed, "10.*.1" is not.
        // More than four parts is never IPv4.
        if (parts.Length > 4 || wildcard < 0 || parts[wildcard..].Any(p => p != "*"))
        {
            return null;
        }

        if (wildcard == 0)
        {
            // "*" alone is every address, not a rule.
            problem = new(IpPatternProblemKind.WildcardAlone, text);
            return null;
        }

        byte[] bytes = new byte[4];
        for (int i = 0; i < wildcard; i++)
        {
            if (!TryParseByte(parts[i], out bytes[i]))
            {
                return null;
            }
        }

        problem = null;
        // Each fixed octet is 8 prefix bits, so one to three fixed octets give /8, /16 or /24.
        return new(new IPAddress(bytes), wildcard * 8);
    }

    /// <summary>
    /// A subnet, written address/prefix - e.g. 203.0.113.0/24. The prefix
    /// counts the high bits of the address, and the address must have every
    /// bit past the prefix clear.
    /// </summary>
    private static IPNetwork? ParseCidr(string text, out IpPatternProblem? problem)
    {
        // Set first so a bad address or an unreadable prefix reports a bad subnet;
        // NumberStyles.None refuses a sign or spaces in the prefix.
        problem = new(IpPatternProblemKind.NotARange, text);
        int slash = text.IndexOf('/');
        // The address before the slash goes through the same checks as a bare address, so a scoped
        // IPv6 or a short IPv4 address is refused here too.
        if (ParseAddress(text[..slash]) is not { } address
            || !int.TryParse(text.AsSpan(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int prefix))
        {
            return null;
        }

        int bits = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (prefix > bits)
        {
            problem = new(IpPatternProblemKind.PrefixTooLong, text, MaxPrefix: bits);
            return null;
        }

        if (prefix == 0)
        {
            // A /0 covers every address, not a rule.
            problem = new(IpPatternProblemKind.PrefixZero, text);
            return null;
        }

        // Bits set past the prefix are refused, with the masked network offered
        // as the suggestion (so "192.168.1.7/24" suggests "192.168.1.0/24").
        IPAddress network = Mask(address, prefix);
        if (!network.Equals(address))
        {
            problem = new(
                IpPatternProblemKind.BitsAfterPrefix,
                text,
                Suggestion: $"{network}/{prefix}");
            return null;
        }

        problem = null;
        return new(address, prefix);
    }

    private static IPAddress? ParseAddress(string text)
    {
        if (text.Contains(':'))
        {
            // A scoped address (fe80::1%3) is refused: a rule names an
            // address, not the interface it came in on. An IPv4-mapped one
            // becomes the IPv4 address it is, as clients are matched.
            return !text.Contains('%')
                && IPAddress.TryParse(text, out IPAddress? v6)
                && v6.AddressFamily == AddressFamily.InterNetworkV6
                    ? Normalize(v6)
                    : null;
        }

        string[] parts = text.Split('.');
        // Only dotted quads: shorthand such as "10.1" that IPAddress.Parse would take is refused.
        if (parts.Length != 4)
        {
            return null;
        }

        byte[] bytes = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            if (!TryParseByte(parts[i], out bytes[i]))
            {
                return null;
            }
        }

        return new(bytes);
    }

    /// <summary>
    /// A plain decimal octet 0-255, 1-3 digits - no sign, no hex.
    /// </summary>
    private static bool TryParseByte(string text, out byte value)
    {
        value = 0;
        // The length check keeps "0001" out, which byte.TryParse alone would accept as 1.
        return text.Length is > 0 and <= 3
            && byte.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>The address with the bits past the prefix cleared.</summary>
    internal static IPAddress Mask(IPAddress address, int prefix)
    {
        byte[] bytes = address.GetAddressBytes();
        for (int i = 0; i < bytes.Length; i++)
        {
            // The prefix bits falling in byte i, clamped to 0-8. With prefix 20: byte 0 keeps 8,
            // byte 1 keeps 8, byte 2 keeps 4 (mask 0xF0), later bytes keep 0.
            int keep = Math.Clamp(prefix - i * 8, 0, 8);
            // The shift is done in int and cast down, so keep = 0 gives 0xFF00, which becomes 0 as
            // a byte.
            bytes[i] &= (byte)(0xFF << (8 - keep));
        }

        return new(bytes);
    }
}
