using System.Net;

namespace Misadex.IpAccess;

/// <summary>
/// A set of addresses, ready to be asked whether one is in it.
/// </summary>
public interface IIpList
{
    /// <summary>How many ranges the set holds.</summary>
    int Count { get; }

    /// <summary>Whether the address is in the set, and what the answer stands for.</summary>
    IpListHit? Find(IPAddress address);
}

/// <summary>
/// Where a list of addresses comes from: downloaded, in the form they are published in.
/// </summary>
public interface IIpListSource
{
    /// <summary>
    /// Downloads one list, if there is a newer copy of it than the one stored.
    /// </summary>
    /// <param name="storedVersion">
    /// The version of the copy already stored, or <c>null</c> to ask for the newest regardless.
    /// </param>
    /// <returns>The new copy, or <c>null</c> when the stored one is as new.</returns>
    Task<IpListDownload?> DownloadAsync(IpListKind kind, string? storedVersion, CancellationToken cancellationToken);

    /// <summary>Reads a copy into a set that can be asked about addresses.</summary>
    IIpList Read(IpListKind kind, byte[] content);
}
