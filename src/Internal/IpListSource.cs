/*
 * Supplies the lists for each kind: the fixed-URL lists are always downloaded in full, while the
 * country database is fetched by month and skipped when already stored. Read hands parsing to
 * IpListReader.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Misadex.IpAccess.Internal;

/// <summary>Downloads the public lists and reads them.</summary>
internal sealed class IpListSource : IIpListSource
{
    private readonly IpListHttp http;
    private readonly IOptions<IpAccessOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<IpListSource> logger;

    public IpListSource(
        IpListHttp http,
        IOptions<IpAccessOptions> options,
        TimeProvider time,
        ILogger<IpListSource> logger)
    {
        this.http = http;
        this.options = options;
        this.time = time;
        this.logger = logger;
    }

    private IpListOptions Lists => this.options.Value.Lists;

    /// <exception cref="IpListException">A download failed or a list is no longer where it was.</exception>
    public async Task<IpListDownload?> DownloadAsync(
        IpListKind kind, string? storedVersion, CancellationToken cancellationToken)
    {
        if (kind == IpListKind.Country)
        {
            return await DownloadCountryAsync(storedVersion, cancellationToken);
        }

        string url = kind switch
        {
            IpListKind.DataCentre => Lists.DataCentreUrl,
            IpListKind.Tor => Lists.TorUrl,
            IpListKind.PrivateRelay => Lists.PrivateRelayUrl,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

        // For a fixed URL, a 404 means the list has moved, so null becomes an error here.
        byte[]? content = await http.GetAsync(url, cancellationToken)
            ?? throw new IpListException($"The {kind} list is no longer at {new Uri(url).Host}.");

        // These lists are versioned by UTC download day, and storedVersion is not consulted, so
        // every call downloads them.
        return new IpListDownload(time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), content);
    }

    /// <exception cref="IpListException">The content is not what the kind expects.</exception>
    public IIpList Read(IpListKind kind, byte[] content) => IpListReader.Read(kind, content);

    /// <exception cref="IpListException">A download failed or neither month has a file.</exception>
    private async Task<IpListDownload?> DownloadCountryAsync(
        string? storedVersion, CancellationToken cancellationToken)
    {
        DateTimeOffset now = time.GetUtcNow();

        // The current month is tried first, then the month before.
        foreach (DateTimeOffset month in new[] { now, now.AddMonths(-1) })
        {
            string version = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);

            // A null result means the stored file is already the newest. If the stored version is
            // last month and this month's file is not out, the first pass gets a 404 and the
            // second pass returns null here.
            if (version == storedVersion)
            {
                return null;
            }

            // CountryUrl is a format string whose {0} receives the yyyy-MM version.
            byte[]? content = await http.GetAsync(
                string.Format(CultureInfo.InvariantCulture, Lists.CountryUrl, version), cancellationToken);

            if (content is not null)
            {
                return new IpListDownload(version, content);
            }

            // Until the new month's file is out, last month's is tried.
            logger.LogInformation("IP lists: DB-IP's country file for {Month} is not out yet", version);
        }

        // Reached only when both months answered 404 and neither matched the stored version.
        throw new IpListException("DB-IP has no country file for this month or the month before.");
    }
}
