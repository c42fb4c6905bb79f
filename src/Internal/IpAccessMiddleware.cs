/*
 * ASP.NET Core middleware that decides for each request whether the client's address may reach the
 * rest of the pipeline, and otherwise answers with a 403 HTML page. Exempt paths pass straight
 * through, and restricted paths are judged only against their own address list. Every other
 * request goes through IpAccessRules.Decide, which is given the geo fence from the app's settings,
 * the signed-in user's addresses and, for anonymous callers, whether the address index knows the
 * address. Turned-away requests are written to the logger and the access log, then rendered in
 * Danish or English by TurnedAwayPage or by the page set in the options.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Misadex.IpAccess.Internal;

/// <summary>
/// IP-based access control.
/// </summary>
internal sealed class IpAccessMiddleware
{
    private readonly RequestDelegate next;
    private readonly IOptions<IpAccessOptions> options;
    private readonly IpLists lists;
    private readonly IUserAddressIndex addressIndex;
    private readonly IAccessLog accessLog;
    private readonly TimeProvider time;
    private readonly ILogger<IpAccessMiddleware> logger;

    public IpAccessMiddleware(
        RequestDelegate next,
        IOptions<IpAccessOptions> options,
        IpLists lists,
        IUserAddressIndex addressIndex,
        IAccessLog accessLog,
        TimeProvider time,
        ILogger<IpAccessMiddleware> logger)
    {
        this.next = next;
        this.options = options;
        this.lists = lists;
        this.addressIndex = addressIndex;
        this.accessLog = accessLog;
        this.time = time;
        this.logger = logger;
    }

    public async Task InvokeAsync(HttpContext http)
    {
        IpAccessOptions options = this.options.Value;
        // The address can be null, and every later step takes that case into account.
        IPAddress? address = IpPattern.Normalize(http.Connection.RemoteIpAddress);
        bool signedIn = http.User.Identity?.IsAuthenticated == true;

        // Authorize pages that take the client's IP can not see past a proxy — put the address
        // where they look.
        if (signedIn && address is not null)
        {
            string? claimType = options.ClientIpClaimType;
            // The claim is added only when a claim type is configured; both null and "" turn it
            // off.
            if (claimType is not null and not "")
            {
                // The claim goes on a separate identity with its own authentication type, so the
                // app's identity is left as it was. This runs before the path checks, so exempt
                // and restricted paths see the claim too.
                http.User.AddIdentity(new ClaimsIdentity(
                    [new Claim(claimType, address.ToString())], "Misadex.IpAccess"));
            }
        }

        // StartsWithSegments matches whole segments, so "/health" matches "/health" and
        // "/health/ready" but not "/healthz". An exempt request skips every rule and is neither
        // logged nor recorded.
        if (options.ExemptPaths.Any(p => http.Request.Path.StartsWithSegments(p)))
        {
            await next(http);

            return;
        }

        // Only the first matching restricted path is used, so the order of RestrictedPaths decides
        // which one applies when they overlap.
        RestrictedPath? restricted = options.RestrictedPaths
            .FirstOrDefault(p => http.Request.Path.StartsWithSegments(p.Path));

        if (restricted is not null)
        {
            // The addresses come from a delegate given the request's services, so each request can
            // read them afresh from the app.
            IEnumerable<string> addresses = await restricted.Addresses(
                http.RequestServices, http.RequestAborted);

            Verdict restrictedVerdict = IpAccessRules.CheckRestrictedPath(
                address, options.AlwaysAllowLocalhost, addresses.ToList());

            // A restricted path never falls through to the geo fence, whatever its verdict.
            if (restrictedVerdict == Verdict.Allowed)
            {
                await next(http);
            }
            else
            {
                await TurnAwayAsync(http, address, restrictedVerdict, restricted.Reason);
            }

            return;
        }

        // If the app registers no IIpAccessSettings, NoIpAccessSettings supplies the fence.
        IIpAccessSettings settings = http.RequestServices.GetService<IIpAccessSettings>()
            ?? new NoIpAccessSettings();

        GeoFence fence = await settings.GetGeoFenceAsync(http.RequestAborted);

        UserAddresses? user = null;
        if (signedIn)
        {
            IUserAddresses? fromApp =
                http.RequestServices.GetService<IUserAddresses>();
            // user stays null only for anonymous callers, which lets Decide tell "not signed in"
            // apart from "signed in with no addresses".
            user = fromApp is null
                ? null
                : await fromApp.ForAsync(http.User, http.RequestAborted);

            // Signed in is where the call matters; not being in the list does not mean the
            // person is not allowed in.
            user ??= UserAddresses.None;
        }

        bool knownUser = false;
        // The address index is queried only for an anonymous caller who has an address and whom
        // the enabled fence would not let in, so most allowed traffic costs no lookup. In every
        // other case knownUser stays false.
        if (!signedIn
            && fence.Enabled
            && address is not null
            && IpAccessRules.CheckGeneral(address, fence, this.lists) != Verdict.Allowed)
        {
            knownUser = await addressIndex.ContainsAsync(address, http.RequestAborted);
        }

        Verdict verdict = IpAccessRules.Decide(
            address, options.AlwaysAllowLocalhost, user, fence, this.lists, knownUser);

        if (verdict == Verdict.Allowed)
        {
            // Private Relay use is recorded only for requests that are let through. Blocked
            // requests are recorded by TurnAwayAsync.
            if (address is not null && this.lists.Lookup(address).IsPrivateRelay)
            {
                accessLog.PrivateRelay(address);
            }

            await next(http);

            return;
        }

        // A null reason makes the page fall back to the verdict's own text.
        await TurnAwayAsync(http, address, verdict, reason: null);
    }

    /// <param name="reason">
    /// Why a restricted path turned the call away, if that is what happened; otherwise the
    /// page shows the verdict's own reason.
    /// </param>
    private Task TurnAwayAsync(
        HttpContext http, IPAddress? address, Verdict verdict,
        Func<CultureInfo, string?>? reason)
    {
        IpAccessOptions options = this.options.Value;
        string addressText = address?.ToString() ?? "unknown";
        // Lookup is given the address even when it is null, and Country may come back null.
        string? country = this.lists.Lookup(address).Country;
        // An anonymous caller is described as "". The log shows "nobody signed in" for that, while
        // the access log receives the empty string.
        string user = http.User.Identity?.IsAuthenticated == true
            ? (options.DescribeUser ?? DefaultDescribeUser)(http.User)
            : "";

        logger.LogInformation(
            "Request from {ClientIp} ({Country}) to {Path} by {User} turned away: {Verdict}",
            addressText,
            country ?? "unknown",
            http.Request.Path.Value,
            user.Length > 0 ? user : "nobody signed in",
            verdict);

        accessLog.Blocked(address, country, verdict,
            http.Request.Path.Value ?? "", user);

        CultureInfo culture = CultureOf(http);

        // If a restricted path's reason returns null for this culture, the verdict's general
        // description is used instead.
        var page = new TurnedAway(verdict,
            reason?.Invoke(culture) ?? IpAccessText.Describe(verdict, options.ApplicationName, culture),
            addressText,
            Now(options.TimeZoneId), IpAccessText.Application(options.ApplicationName, culture), culture);

        http.Response.StatusCode = StatusCodes.Status403Forbidden;
        http.Response.ContentType = "text/html; charset=utf-8";
        // no-store stops the refusal from being cached, so it stops being served once access is
        // granted.
        http.Response.Headers.CacheControl = "no-store";

        // A page renderer set in the options takes the place of the built-in page.
        return http.Response.WriteAsync((options.TurnedAwayPage ?? TurnedAwayPage)(page));
    }

    /// <summary>Who is calling, by the name an administrator will know: e-mail, else login.</summary>
    internal static string DefaultDescribeUser(ClaimsPrincipal user) =>
        user.FindFirst(ClaimTypes.Email)?.Value
        ?? user.FindFirst("email")?.Value
        ?? user.FindFirst("preferred_username")?.Value
        ?? user.Identity?.Name
        ?? "";

    /// <summary>The culture to show the turned-away page and its log messages in.</summary>
    internal static CultureInfo CultureOf(HttpContext http)
    {
        // A culture set by request localization wins over Accept-Language, but it is still
        // narrowed to Danish or English.
        if (http.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>() is { } feature)
        {
            return IpAccessText.IsDanish(feature.RequestCulture.UICulture) ? Danish : English;
        }

        // Entries without a quality count as 1, and ties keep header order. For "de, da;q=0.8,
        // en;q=0.5", "de" matches neither prefix and "da" yields Danish.
        foreach (StringWithQualityHeaderValue language in http.Request.GetTypedHeaders()
            .AcceptLanguage.OrderByDescending(l => l.Quality ?? 1))
        {
            string tag = language.Value.Value ?? "";
            if (tag.StartsWith("da", StringComparison.OrdinalIgnoreCase)) return Danish;
            if (tag.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return English;
        }

        return English;
    }

    private string Now(string? timeZoneId)
    {
        // An empty or unknown zone id falls back to the server's local zone.
        // TryFindSystemTimeZoneById reports failure instead of throwing.
        TimeZoneInfo zone = TimeZoneInfo.Local;
        if (timeZoneId is { Length: > 0 }
            && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out TimeZoneInfo? found))
        {
            zone = found;
        }

        // The result is day-month-year with a 24-hour clock, and it is culture-independent so the
        // administrator reads the same format from every visitor.
        return TimeZoneInfo.ConvertTime(time.GetUtcNow(), zone)
            .ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    internal static string TurnedAwayPage(TurnedAway page)
    {
        bool da = IpAccessText.IsDanish(page.Culture);
        // The application name is encoded once here. The title and heading join it only with
        // constant text, while reason, address and time are encoded where they are inserted.
        string app = Html.Encode(page.Application);

        string title = da ? app + " kan ikke åbnes herfra" : app + " cannot be opened from here";
        string heading = da
            ? app + " kan ikke åbnes fra dit netværk"
            : app + " cannot be opened from your network";
        string noAccess = da
            ? "Hvis du skal have adgang herfra, så send adressen og tidspunktet til en administrator."
            : "If you should have access from here, send the address and the time to an administrator.";
        string ipFrom = da ? "IP-geolokation fra" : "IP geolocation by";
        string yourIp = da ? "Din IP-adresse" : "Your IP address";
        string time = da ? "Tidspunkt" : "Time";

        // With $$ the single braces of the CSS stay literal and only double braces interpolate.
        return $$"""
            <!doctype html>
            <html lang="{{(da ? "da" : "en")}}">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <title>{{title}}</title>
              <style>
                body { margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
                       background: #343a40; color: #fff; font-family: system-ui, -apple-system, "Segoe UI", sans-serif; }
                main { max-width: 32rem; margin: 1rem; padding: 1.5rem; background: #484f57; border-radius: .5rem; }
                h1 { font-size: 1.4rem; margin-top: 0; }
                dl { display: grid; grid-template-columns: auto 1fr; gap: .25rem 1rem; }
                dt { color: #c4cacf; }
                dd { margin: 0; font-family: ui-monospace, Consolas, monospace; }
                p.small { color: #c4cacf; font-size: .9rem; }
                a { color: #6ea8fe; }
              </style>
            </head>
            <body>
              <main>
                <h1>{{heading}}</h1>
                <p>{{Html.Encode(page.Reason)}}</p>
                <dl>
                  <dt>{{yourIp}}</dt><dd>{{Html.Encode(page.Address)}}</dd>
                  <dt>{{time}}</dt><dd>{{Html.Encode(page.Time)}}</dd>
                </dl>
                <p class="small">{{noAccess}}</p>
                <p class="small">{{ipFrom}} <a href="https://db-ip.com">DB-IP</a>.</p>
              </main>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Allowing all Unicode ranges keeps letters such as æ, ø and å readable, while HTML-special
    /// characters like &lt; and &amp; are still escaped.
    /// </summary>
    private static readonly HtmlEncoder Html = HtmlEncoder.Create(UnicodeRanges.All);

    /// <summary>Constant instances, so nothing is built for each request.</summary>
    private static readonly CultureInfo Danish = CultureInfo.GetCultureInfo("da-DK");
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
}
