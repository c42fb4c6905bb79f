using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Misadex.IpAccess.Tests;

/// <summary>
/// A small country database in the MaxMind DB format, as DB-IP publishes it: IPv4 networks in the
/// ::/96 part of an IPv6 tree of 24-bit records, each record {"country":{"iso_code":"DK"}}.
/// </summary>
internal static class CountryFile
{
    public static byte[] Write(string type, params (string Network, string Country)[] networks)
    {
        // A record is -1 for no data, a node's index, or -2 - i for the i-th country's data.
        var nodes = new List<int[]> { new[] { -1, -1 } };
        List<string> countries = networks.Select(n => n.Country).Distinct().ToList();
        foreach ((string text, string country) in networks)
        {
            IPNetwork network = IPNetwork.Parse(text);
            byte[] bits = [.. new byte[12], .. network.BaseAddress.GetAddressBytes()];
            int node = 0, depth = 96 + network.PrefixLength;
            for (int i = 0; i < depth - 1; i++)
            {
                int bit = bits[i / 8] >> (7 - i % 8) & 1;
                if (nodes[node][bit] == -1)
                {
                    nodes.Add([-1, -1]);
                    nodes[node][bit] = nodes.Count - 1;
                }

                node = nodes[node][bit];
            }

            nodes[node][bits[(depth - 1) / 8] >> (7 - (depth - 1) % 8) & 1] = -2 - countries.IndexOf(country);
        }

        var data = new List<byte>();
        var offsets = new List<int>();
        foreach (string country in countries)
        {
            offsets.Add(data.Count);
            Map(data, 1); Text(data, "country"); Map(data, 1); Text(data, "iso_code"); Text(data, country);
        }

        var file = new List<byte>();
        foreach (int record in nodes.SelectMany(n => n))
        {
            int value = record == -1 ? nodes.Count : record >= 0 ? record : nodes.Count + 16 + offsets[-2 - record];
            file.AddRange([(byte)(value >> 16), (byte)(value >> 8), (byte)value]);
        }

        file.AddRange(new byte[16]);
        file.AddRange(data);
        file.AddRange([0xAB, 0xCD, 0xEF, .. "MaxMind.com"u8]);
        Map(file, 9);
        Text(file, "node_count"); Number(file, 6, (ulong)nodes.Count);
        Text(file, "record_size"); Number(file, 5, 24);
        Text(file, "ip_version"); Number(file, 5, 6);
        Text(file, "database_type"); Text(file, type);
        Text(file, "languages"); Control(file, 11, 0);
        Text(file, "binary_format_major_version"); Number(file, 5, 2);
        Text(file, "binary_format_minor_version"); Number(file, 5, 0);
        Text(file, "build_epoch"); Number(file, 9, 0);
        Text(file, "description"); Map(file, 0);
        return [.. file];
    }

    private static void Control(List<byte> output, int type, int size)
    {
        if (type < 8) output.Add((byte)(type << 5 | size));
        else output.AddRange([(byte)size, (byte)(type - 7)]);
    }

    private static void Map(List<byte> output, int size) => Control(output, 7, size);

    private static void Text(List<byte> output, string text)
    {
        Control(output, 2, text.Length);
        output.AddRange(Encoding.UTF8.GetBytes(text));
    }

    private static void Number(List<byte> output, int type, ulong number)
    {
        byte[] bytes = [.. BitConverter.GetBytes(number).Reverse().SkipWhile(b => b == 0)];
        Control(output, type, bytes.Length);
        output.AddRange(bytes);
    }
}

/// <summary>
/// The download sites on 127.0.0.1: each test serves its own copies of the lists in a folder of
/// its own, and may change them while it runs.
/// </summary>
internal static class ListServer
{
    public static readonly ConcurrentDictionary<string, byte[]> Files = new();
    private static readonly Lazy<Task<string>> Address = new(StartAsync);

    public static byte[] Gzip(byte[] content)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(content);
        return output.ToArray();
    }

    public static byte[] Lines(IEnumerable<string> lines) => Encoding.UTF8.GetBytes(string.Join("\n", lines));

    /// <summary>
    /// DK: 85.191.0.0/16 (with Tor exits at 85.191.100.x and a data centre at 85.191.200.0/24);
    /// US: 8.8.8.0/24; Private Relay: 104.28.0.0/24 in DK and 104.28.1.0/24 in GB, whose own
    /// addresses the country file places in the US and the data-centre list also holds.
    /// </summary>
    public static readonly byte[] Country = CountryFile.Write(
        "DBIP-Country-Lite", ("85.191.0.0/16", "DK"), ("8.8.8.0/24", "US"), ("104.28.0.0/16", "US"));

    public static readonly byte[] DataCentre = Lines(["85.191.200.0/24", "104.28.0.0/16",
        .. Enumerable.Range(0, 1000).Select(i => $"45.{i / 250}.{i % 250}.0/24")]);

    public static readonly byte[] Tor = Lines(Enumerable.Range(0, 100).Select(i => $"85.191.100.{i}"));

    public static readonly byte[] Relay = Lines(["104.28.0.0/24,DK,DK-84,Copenhagen,", "104.28.1.0/24,GB,GB-ENG,London,",
        .. Enumerable.Range(0, 1000).Select(i => $"172.224.{i / 250}.{i % 250}/32,US,US-CA,Los Angeles,")]);

    /// <summary>
    /// Serves the four lists in a new folder and gives the settings that point the library at it.
    /// </summary>
    public static async Task<(string Folder, Dictionary<string, string?> Settings)> ServeAsync()
    {
        string folder = (await Address.Value) + "/" + Guid.NewGuid().ToString("N");
        Put(folder, "country.mmdb.gz", Gzip(Country));
        Put(folder, "dc.txt", DataCentre);
        Put(folder, "tor.txt", Tor);
        Put(folder, "relay.csv", Relay);
        return (folder, new()
        {
            ["IpAccess:Lists:CountryUrl"] = folder + "/country.mmdb.gz?month={0}",
            ["IpAccess:Lists:DataCentreUrl"] = folder + "/dc.txt",
            ["IpAccess:Lists:TorUrl"] = folder + "/tor.txt",
            ["IpAccess:Lists:PrivateRelayUrl"] = folder + "/relay.csv",
        });
    }

    public static void Put(string folder, string name, byte[] content) => Files[new Uri(folder).AbsolutePath + "/" + name] = content;

    private static async Task<string> StartAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.Run(http =>
        {
            if (!Files.TryGetValue(http.Request.Path.Value!, out byte[]? file))
            {
                http.Response.StatusCode = 404;
                return Task.CompletedTask;
            }

            return http.Response.Body.WriteAsync(file).AsTask();
        });
        await app.StartAsync();
        return app.Urls.First();
    }
}

/// <summary>
/// A website as a host joins the library: AddIpAccess with its configuration,
/// AddIpAccessStoredRules and UseIpAccess. The test's own part in front sets the visitor's address
/// from X-Ip and signs in the person named by X-Oid.
/// </summary>
internal sealed class Site : IAsyncDisposable
{
    public static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

    /// <summary>The settings of a site that downloads no lists.</summary>
    public static readonly Dictionary<string, string?> NoDownload = new() { ["IpAccess:Lists:Download"] = "false" };

    private readonly IHost _host;

    private Site(IHost host, string folder)
    {
        _host = host;
        Folder = folder;
        Client = host.GetTestClient();
    }

    public HttpClient Client { get; }

    /// <summary>Where this site's lists are served from.</summary>
    public string Folder { get; }

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public static async Task<Site> StartAsync(
        Action<IpAccessOptions>? options = null,
        Action<IServiceCollection>? services = null,
        Dictionary<string, string?>? settings = null,
        Action<string>? lists = null)
    {
        (string folder, Dictionary<string, string?> all) = await ListServer.ServeAsync();
        lists?.Invoke(folder);
        foreach ((string key, string? value) in settings ?? []) all[key] = value;

        IHost host = new HostBuilder()
            .ConfigureWebHost(web => web
                .UseTestServer()
                .ConfigureAppConfiguration(c => c.AddInMemoryCollection(all))
                .ConfigureServices((context, s) =>
                {
                    s.AddIpAccess(context.Configuration, options);
                    s.AddIpAccessStoredRules();
                    services?.Invoke(s);
                })
                .Configure(app => app
                    .Use((http, next) =>
                    {
                        if (http.Request.Headers["X-Ip"] is [{ } ip]) http.Connection.RemoteIpAddress = IPAddress.Parse(ip);
                        if (http.Request.Headers["X-Oid"] is [{ } oid])
                            http.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("oid", oid)], "Test"));
                        return next(http);
                    })
                    .UseIpAccess()
                    .Run(http => http.Response.WriteAsync("in " + http.User.FindFirst("ip")?.Value))))
            .Build();
        await host.StartAsync();
        return new Site(host, folder);
    }

    /// <summary>Waits for the update job to have put all four lists to use.</summary>
    public async Task ListsReadyAsync() =>
        Assert.True(await Eventually(() => Task.FromResult(Enum.GetValues<IpListKind>().All(Get<IpLists>().Has)), ready => ready));

    /// <summary>"in" when the visitor got through, else the verdict the turned-away page gives.</summary>
    public async Task<string> VisitAsync(string ip, string path = "/", string? oid = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Add("X-Ip", ip);
        if (oid is not null) request.Headers.Add("X-Oid", oid);
        using HttpResponseMessage response = await Client.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.OK) return "in";
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        return Enum.GetValues<Verdict>().Where(v => v != Verdict.Allowed && body.Contains(IpAccessText.Describe(v, null, English)))
            .Select(v => v.ToString()).FirstOrDefault() ?? body;
    }

    /// <summary>Polls until <paramref name="done"/>, for work done in the background.</summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(20))
        {
            T value = await read();
            if (done(value) || DateTime.UtcNow > end) return value;
        }
    }

    public static IpEntry Entry(string ip) => new() { Ip = ip, Description = "for " + ip };

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }
}

/// <summary>What the library told the observer, in order.</summary>
internal sealed class Observer : IIpAccessObserver
{
    public ConcurrentQueue<string> Said { get; } = new();

    public void ListUpdateFailed(IpListKind kind, string reason) => Said.Enqueue($"failed {kind}: {reason}");

    public void ListOutOfDate(IpListKind kind, DateTime? downloadedAt) => Said.Enqueue($"old {kind}");

    public void Burst(string address, int count, TimeSpan window) => Said.Enqueue($"burst {address} {count}");

    public void ListUpdated(IpListKind kind, DateTime downloadedAt) => Said.Enqueue($"updated {kind}");
}
