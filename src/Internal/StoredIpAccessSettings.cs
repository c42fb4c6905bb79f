namespace Misadex.IpAccess.Internal;

/// <summary>
/// The geo-fence set in the stored address policy.
/// </summary>
internal sealed class StoredIpAccessSettings : IIpAccessSettings
{
    /// <summary>
    /// Every geo-fence read goes through the cached policy, so a saved change applies only after
    /// MaxAge.
    /// </summary>
    private StoredRulesCache cache;
    public StoredIpAccessSettings(StoredRulesCache cache)
    {
        this.cache = cache;
    }

    /// <inheritdoc />
    public async ValueTask<GeoFence> GetGeoFenceAsync(CancellationToken cancellationToken)
        => (await cache.Policy.GetAsync(cancellationToken)).ToGeoFence();
}
