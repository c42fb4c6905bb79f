/*
 * Downloads one list over HTTP, turning a 404 into null and any other failure into
 * IpListException, and unpacking a gzip body. Gzip packs and unpacks a whole file in memory.
 */
using System.Net;
using System.Net.Http;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// Downloads the lists.
/// </summary>
internal sealed class IpListHttp
{
    private readonly HttpClient client;

    public IpListHttp(HttpClient client) => this.client = client;

    public static IpListHttp Create(IpListOptions options)
    {
        // A bounded connection lifetime lets a long-lived client pick up DNS changes, and
        // automatic decompression handles Content-Encoding before the gzip check below.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),

            AutomaticDecompression = DecompressionMethods.All,
        };

        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds),
        };

        // TryAddWithoutValidation accepts any configured user-agent text without the header parser
        // throwing.
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", options.UserAgent);

        return new IpListHttp(client);
    }

    /// <exception cref="IpListException">The download failed.</exception>
    public async Task<byte[]?> GetAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await this.client.GetAsync(url, cancellationToken);
            // A 404 is not an error here. Callers decide what a missing file means.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new IpListException(
                    $"{new Uri(url).Host} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            // The whole body is held in memory so it can be checked and unpacked.
            byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken);

            // A gzip file is unpacked; anything else is returned as it came.
            return IsGzip(body) ? Gzip.Unzip(body) : body;
        }
        catch (HttpRequestException ex)
        {
            // Only the host is named, so a query string in the URL never reaches the message.
            throw new IpListException($"{new Uri(url).Host} could not be reached.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout, not the application stopping.
            throw new IpListException($"{new Uri(url).Host} did not answer in time.", ex);
        }
    }

    /// <summary>
    /// 0x1F 0x8B is the gzip magic number. A plain-text list does not begin with those bytes.
    /// </summary>
    private static bool IsGzip(byte[] body) =>
        body.Length > 2 && body[0] == 0x1F && body[1] == 0x8B;
}

/// <summary>Gzip of one in-memory file.</summary>
internal static class Gzip
{
    public static byte[] Zip(byte[] content)
    {
        using var output = new MemoryStream();
        // The inner using closes the gzip stream before ToArray, which flushes its trailer into
        // output.
        using (var gzip = new System.IO.Compression.GZipStream(
            output, System.IO.Compression.CompressionLevel.Optimal))
        {
            gzip.Write(content);
        }

        return output.ToArray();
    }

    public static byte[] Unzip(byte[] content)
    {
        using var input = new System.IO.Compression.GZipStream(
            new MemoryStream(content), System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);

        return output.ToArray();
    }
}
