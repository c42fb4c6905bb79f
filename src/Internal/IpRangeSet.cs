using System.Buffers.Binary;
using System.Net;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// A list of address ranges, ordered once so that an address is found in logarithmic time.
/// </summary>
/// <remarks>
/// Both families share one number line, IPv4 as the IPv4-mapped IPv6 addresses, so an IPv4-mapped
/// address finds the IPv4 range it is in. Ranges nest or are apart, never half overlap; an address
/// in nested ranges gets the hit of the innermost.
/// </remarks>
internal sealed class IpRangeSet : IIpList
{
    /// <summary>Ordered by start, and of ranges with the same start the widest first.</summary>
    private readonly (UInt128 Start, UInt128 End, int Parent, IpListHit Hit)[] _ranges;

    private IpRangeSet((UInt128 Start, UInt128 End, int Parent, IpListHit Hit)[] ranges) => _ranges = ranges;

    /// <inheritdoc />
    public int Count => _ranges.Length;

    public static IpRangeSet Build(IEnumerable<(IPNetwork Network, string? Country)> ranges)
    {
        var ordered = ranges
            .Select(r => (Start: Number(r.Network.BaseAddress), r.Network, r.Country))
            .Select(r => (r.Start, End: r.Start | HostBits(r.Network), Parent: -1, Hit: new IpListHit(r.Country)))
            .OrderBy(r => r.Start).ThenByDescending(r => r.End)
            .ToArray();

        // Each range's parent is the innermost range holding it, found from the ranges still open
        // when it starts.
        var open = new Stack<int>();
        for (int i = 0; i < ordered.Length; i++)
        {
            while (open.Count > 0 && ordered[open.Peek()].End < ordered[i].Start)
            {
                open.Pop();
            }

            ordered[i].Parent = open.Count > 0 ? open.Peek() : -1;
            open.Push(i);
        }

        return new IpRangeSet(ordered);
    }

    /// <inheritdoc />
    public IpListHit? Find(IPAddress address)
    {
        UInt128 number = Number(address);

        // The last range starting at or before the address; if the address is past its end, only
        // the ranges holding that one can still hold the address.
        int low = 0, high = _ranges.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (_ranges[middle].Start <= number) low = middle + 1;
            else high = middle;
        }

        for (int i = low - 1; i >= 0; i = _ranges[i].Parent)
        {
            if (_ranges[i].End >= number) return _ranges[i].Hit;
        }

        return null;
    }

    private static UInt128 Number(IPAddress address) =>
        BinaryPrimitives.ReadUInt128BigEndian(address.MapToIPv6().GetAddressBytes());

    private static UInt128 HostBits(IPNetwork network)
    {
        int bits = network.BaseAddress.GetAddressBytes().Length * 8 - network.PrefixLength;
        return bits >= 128 ? UInt128.MaxValue : (UInt128.One << bits) - 1;
    }
}
