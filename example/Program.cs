using Microsoft.AspNetCore.HttpOverrides;
using Misadex.IpAccess;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddIpAccess(builder.Configuration, o => o.RestrictPathToStoredAddresses("/admin"));
builder.Services.AddIpAccessStoredRules();

WebApplication app = builder.Build();

// The rules an administrator keeps: the geo-fence on for Denmark, one address let in from
// anywhere, and the one address /admin may be reached from.
var policy = new IpAccessPolicy
{
    GeoFencingEnabled = true,
    AllowedCountries = ["DK"],
    AllowedAddresses = [new IpEntry { Ip = "8.8.4.4", Description = "Roaming laptop" }],
};
policy.PathAddresses["/admin"] = [new IpEntry { Ip = "85.191.12.40", Description = "The office" }];
await app.Services.GetRequiredService<IpAccessAdministration>().SavePolicyAsync(policy, "example");

// The site sits behind a proxy, which passes the visitor's address on in X-Forwarded-For.
app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor });
app.UseIpAccess();

app.MapGet("/", () => "Welcome in.");
app.MapGet("/admin", () => "The administration.");

app.Run();
