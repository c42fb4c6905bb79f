using System.Security.Claims;

namespace Misadex.IpAccess;

/// <summary>
/// Is told when a list update fails or a list is out of date, and of bursts
/// of requests from one address - the library makes no counter or log of
/// its own.
/// </summary>
public interface IIpAccessObserver
{
    void ListUpdateFailed(IpListKind kind, string reason);
    void ListOutOfDate(IpListKind kind, DateTime? downloadedAt);
    void Burst(string address, int count, TimeSpan window);

    // Optional: a listener that does not want this does nothing.
    public void ListUpdated(IpListKind kind, DateTime downloadedAt) { }
}

internal sealed class NoIpAccessSettings : IIpAccessSettings
{
    public ValueTask<GeoFence> GetGeoFenceAsync(CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(GeoFence.Off);
    }
}

internal sealed class NoUserAddresses : IUserAddresses
{
    public ValueTask<UserAddresses?> ForAsync(ClaimsPrincipal user, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult<UserAddresses?>(null);
    }
}

internal sealed class NoUserAddressSource : IUserAddressSource
{
    public Task<IEnumerable<string>> AllAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(Enumerable.Empty<string>());
    }
}
