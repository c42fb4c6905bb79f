using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Misadex.IpAccess;

/// <summary>A request from an address that was turned away.</summary>
public sealed class BlockedRequest
{
  public DateTime At { get; set; }
  public string Ip { get; set; } = "";
  public string Country { get; set; } = "";
  public string Verdict { get; set; } = "";
  public string Path { get; set; } = "";
  public string User { get; set; } = "";
}

/// <summary>One day in the Private Relay ledger.</summary>
public sealed class PrivateRelayDay
{
  public string Day { get; set; } = "";
  public long Requests { get; set; }
  public List<string> Addresses { get; set; } = [];
}

/// <summary>
/// Turned-away requests and the Private Relay requests, queued for the access log.
/// </summary>
public sealed class AccessLog : IAccessLog
{
  /// <summary>How long a turned-away request is kept.</summary>
  public static readonly TimeSpan KeepFor = TimeSpan.FromDays(90);

  /// <summary>The number of turned-away requests within <see cref="BurstWindow"/> that we find suspicious.</summary>
  public const int BurstSize = 50;

  /// <summary>The window in which <see cref="BurstSize"/> turned-away requests makes a pattern.</summary>
  public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(10);

  /// <summary>
  /// The number of addresses whose request count is kept in memory. A distributed scan cycles
  /// through addresses, one request each, so a dictionary keyed by address would grow without
  /// limit over the life of the process.
  /// </summary>
  private const int MaxTrackedAddresses = 10000;

  private readonly TimeProvider _time;
  private readonly IIpAccessObserver _observer;
  private readonly ILogger<AccessLog> _logger;
  /// <summary>
  /// When 10000 items are waiting, DropWrite discards each new record, so recording never blocks or
  /// throws on the request path. The only reader is AccessLogWriter.
  /// </summary>
  private readonly Channel<object> _queue = Channel.CreateBounded<object>(
    new BoundedChannelOptions(10000) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
  private readonly ConcurrentDictionary<string, Burst> _bursts = [];

  internal AccessLog(TimeProvider time, IIpAccessObserver observer, ILogger<AccessLog> logger)
  {
    _time = time;
    _observer = observer;
    _logger = logger;
  }

  internal ChannelReader<object> Queue => _queue.Reader;

  /// <summary>Record a request from an address that was turned away.</summary>
  public void Blocked(IPAddress address, string country, Verdict verdict, string path, string user)
  {
    // Every refusal without an address shares the "" burst counter.
    var ip = address?.ToString() ?? "";
    _queue.Writer.TryWrite(new BlockedRequest
    {
      At = _time.GetUtcNow().UtcDateTime,
      Ip = ip,
      Country = country ?? "",
      Verdict = verdict.ToString(),
      Path = path.Length > 200 ? path[..200] : path,
      User = user,
    });
    CountBurst(ip);
  }

  /// <summary>Record a request that arrived over Private Relay.</summary>
  public void PrivateRelay(IPAddress address)
  {
    // A UTC day in invariant yyyy-MM-dd, so ordinal string order is also date order.
    var day = _time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    _queue.Writer.TryWrite(new RelayHit(day, address.ToString()));
  }

  private sealed class Burst
  {
    public Burst(DateTimeOffset start) => Start = start;
    public DateTimeOffset Start { get; set; }
    public int Count { get; set; }
  }

  internal sealed record RelayHit(string Day, string Ip);

  /// <summary>Count this turned-away request, and flag the address when it has become a pattern.</summary>
  private void CountBurst(string ip)
  {
    // Clearing resets every address's count, so an address partway through a burst starts again
    // from zero. The check runs before the add, so up to 10001 entries can exist.
    if (_bursts.Count > MaxTrackedAddresses) _bursts.Clear();
    var now = _time.GetUtcNow();
    var burst = _bursts.GetOrAdd(ip, _ => new Burst(now));
    int count;
    lock (burst)
    {
      // The window is fixed, not sliding, and restarts only on a request arriving more than 10
      // minutes after Start. For example, 49 requests in minutes 0–9 and 49 more in minutes 11–12
      // never warn.
      if (now - burst.Start > BurstWindow)
      {
        burst.Start = now;
        burst.Count = 0;
      }
      count = ++burst.Count;
    }
    // The check is for equality, so the warning fires once per window, not on each request beyond
    // 50.
    if (count == BurstSize)
    {
      _logger.LogWarning("{ClientIp} has been turned away {Count} times within {Minutes} minutes",
        ip, BurstSize, BurstWindow.TotalMinutes);
      // A failing observer must not make recording a refusal throw.
      try { _observer.Burst(ip, BurstSize, BurstWindow); }
      catch (Exception e) { _logger.LogError(e, "IP access: the observer failed"); }
    }
  }
}

/// <summary>Writes the turned-away requests and the Private Relay hits to the access log store.</summary>
internal sealed class AccessLogWriter(AccessLog log, IAccessLogStore store, ILogger<AccessLogWriter> logger) : BackgroundService
{
  /// <summary>How long to wait after writing one batch before reading the next.</summary>
  private static readonly TimeSpan Pause = TimeSpan.FromSeconds(5);

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    try
    {
      while (await log.Queue.WaitToReadAsync(stoppingToken))
      {
        await WriteBatchAsync(stoppingToken);
        // Records accumulate during the pause, so the store sees at most one batch every 5
        // seconds.
        await Task.Delay(Pause, stoppingToken);
      }
    }
    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
  }

  internal async Task WriteBatchAsync(CancellationToken cancellationToken)
  {
    var blocked = new List<BlockedRequest>();
    var relay = new List<AccessLog.RelayHit>();
    // Drains everything queued now, up to about 10000 items, into one batch.
    while (log.Queue.TryRead(out var item))
    {
      if (item is BlockedRequest b) blocked.Add(b);
      else if (item is AccessLog.RelayHit h) relay.Add(h);
    }
    try
    {
      if (blocked.Count > 0) await store.AddAsync(blocked, cancellationToken);
      // A batch can span midnight, so hits are totalled per day. Requests counts every hit, while
      // the address list holds each address once.
      foreach (var day in relay.GroupBy(h => h.Day))
        await store.CountPrivateRelayAsync(day.Key, day.Count(), day.Select(h => h.Ip).Distinct().ToList(), cancellationToken);
    }
    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
    {
      // A failed batch is not queued again.
      logger.LogError(e, "The access log could not be written; {Blocked} turned-away requests were lost", blocked.Count);
    }
  }
}

/// <summary>
/// Turned-away requests and the Private Relay requests within the last 90 days, kept in memory.
/// </summary>
public sealed class InMemoryAccessLogStore(TimeProvider time) : IAccessLogStore
{
  /// <summary>The most turned-away requests that are kept, before the 90-days window is checked.</summary>
  public const int MaxRequests = 10000;

  public InMemoryAccessLogStore() : this(TimeProvider.System) { }

  private readonly Lock _gate = new();
  private readonly LinkedList<BlockedRequest> _requests = [];
  private readonly Dictionary<string, PrivateRelayDay> _days = [];

  public Task AddAsync(IReadOnlyList<BlockedRequest> requests, CancellationToken cancellationToken)
  {
    using var scope = _gate.EnterScope();
    // The newest entries go at the head, so the tail holds the oldest in arrival order. Trimming
    // from the tail stops at the first entry still within 90 days.
    foreach (var r in requests) _requests.AddFirst(r);
    var now = time.GetUtcNow().UtcDateTime;
    var earliest = now - AccessLog.KeepFor;
    while (_requests.Count > MaxRequests || _requests.Last is { Value.At: var at } && at < earliest)
      _requests.RemoveLast();
    return Task.CompletedTask;
  }

  public Task CountPrivateRelayAsync(string day, int requests, IReadOnlyCollection<string> addresses, CancellationToken cancellationToken)
  {
    using var scope = _gate.EnterScope();
    if (!_days.TryGetValue(day, out var row)) _days[day] = row = new PrivateRelayDay { Day = day };
    row.Requests += requests;
    // Ordinal union keeps each address once per day across batches.
    row.Addresses = [.. row.Addresses.Union(addresses, StringComparer.Ordinal)];
    return Task.CompletedTask;
  }

  public Task<IReadOnlyList<BlockedRequest>> LatestBlockedAsync(Verdict? verdict, string? search, int limit, CancellationToken cancellationToken = default)
  {
    // No search, or an empty or blank one, matches every request.
    var find = search?.Trim() ?? "";
    using var scope = _gate.EnterScope();
    return Task.FromResult<IReadOnlyList<BlockedRequest>>(
      _requests.Where(r => verdict is null || r.Verdict == verdict.Value.ToString())
        .Where(r => find.Length == 0 || r.Ip.Contains(find, StringComparison.OrdinalIgnoreCase) ||
          r.User.Contains(find, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(r => r.At).Take(limit).ToList());
  }

  public Task<IReadOnlyList<PrivateRelayDay>> PrivateRelayDaysAsync(int days, CancellationToken cancellationToken = default)
  {
    using var scope = _gate.EnterScope();
    return Task.FromResult<IReadOnlyList<PrivateRelayDay>>(
      _days.Values.OrderByDescending(d => d.Day, StringComparer.Ordinal).Take(days)
        .Select(d => new PrivateRelayDay { Day = d.Day, Requests = d.Requests, Addresses = [.. d.Addresses] }).ToList());
  }
}
