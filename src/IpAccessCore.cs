using System.Net;
using System.Security.Claims;
using Misadex.IpAccess.Internal;

namespace Misadex.IpAccess;

internal sealed class NoIpAccessObserver : IIpAccessObserver
{
    public void ListUpdateFailed(IpListKind kind, string reason) { }
    public void ListOutOfDate(IpListKind kind, DateTime? downloadedAt) { }
    public void Burst(string address, int count, TimeSpan window) { }
}

/// <summary>
/// <see cref="IUserAddressSource"/> read off, with the cached list kept within
/// <see cref="MaxAge"/> of what the source currently holds - so an
/// administrator who changes somebody's addresses is not left updating nobody.
/// Texts that are not valid rules are skipped.
/// </summary>
internal sealed class UserAddressIndex : IUserAddressIndex
{
    internal static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
    private readonly CachedRead<IReadOnlyList<IpPattern>> _patterns;

    public UserAddressIndex(IUserAddressSource source, TimeProvider time)
    {
        _patterns = new(
            async _ => (await source.AllAsync(CancellationToken.None))
                .Select(text => IpPattern.TryParse(text, out IpPattern? pattern) ? pattern : null)
                .OfType<IpPattern>()
                .ToList(),
            time,
            () => MaxAge);
    }

    public async Task<bool> ContainsAsync(IPAddress address, CancellationToken cancellationToken = default)
    {
        // An empty list contains no address, so this is then always false.
        return (await _patterns.GetAsync(cancellationToken)).Any(p => p.Contains(address));
    }

    public void Invalidate()
    {
        _patterns.Invalidate();
    }
}
