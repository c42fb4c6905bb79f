using Misadex.IpAccess.Internal;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Misadex.IpAccess;

/// <summary>
/// Hooks for the host applications: registers this package's services, and
/// wraps the request pipeline with the who-is-allowed check for a host which
/// asked for it.
/// </summary>
public static class IpAccessSetup
{
  /// <summary>
  /// Adds the IP address access services to the application.
  /// </summary>
  /// <remarks>
  /// Reads the options from the application's own configuration, under the
  /// <c>IpAccess</c> section, when a configuration is given: see
  /// <see cref="IpAccessOptions"/> for the shape it wants. The options are
  /// validated at startup.
  /// </remarks>
  public static IServiceCollection AddIpAccess(
    this IServiceCollection services,
    IConfiguration? configuration = null,
    Action<IpAccessOptions>? configure = null)
  {
    var options = services.AddOptions<IpAccessOptions>();

    if (configuration is not null)
    {
      // The configure delegate is registered after Bind, so values set in code win over values
      // from the configuration section.
      options.Bind(configuration.GetSection(IpAccessOptions.SectionName));
    }

    if (configure is not null)
    {
      options.Configure(configure);
    }

    // See `LocalhostInDevelopment`.
    services.AddSingleton<IPostConfigureOptions<IpAccessOptions>, LocalhostInDevelopment>();
    services.AddSingleton<IValidateOptions<IpAccessOptions>, PathsAreValid>();

    // With ValidateOnStart, a bad ExemptPaths entry stops the host at startup rather than
    // surfacing on the first request that reads the options.
    options.ValidateOnStart();

    // Added with TryAdd, so that the host may have registered these itself.
    services.TryAddSingleton<TimeProvider>(TimeProvider.System);

    services.TryAddSingleton<IpLists>();
    services.TryAddSingleton<IIpListStore, InMemoryIpListStore>();
    services.TryAddSingleton<IAccessLogStore, InMemoryAccessLogStore>();

    // An application which never asked to be watched gets an observer which
    // does nothing.
    services.TryAddSingleton<IIpAccessObserver, NoIpAccessObserver>();

    // An application which did not say otherwise has no source of per-person
    // addresses.
    services.TryAddSingleton<IUserAddressSource, NoUserAddressSource>();
    services.TryAddSingleton<IUserAddressIndex, UserAddressIndex>();
    services.TryAddSingleton<IpListOverview>();

    // The HTTP used to fetch the lists is built from the list options.
    services.TryAddSingleton(sp => IpListHttp.Create(
      sp.GetRequiredService<IOptions<IpAccessOptions>>().Value.Lists));
    services.TryAddSingleton<IIpListSource, IpListSource>();

    // One instance, both injectable and run as a hosted service.
    services.TryAddSingleton<IpListUpdateJob>();
    // The hosted service resolves the same singleton instead of creating its own, so the
    // administration code and the background loop share one IpListUpdateJob.
    services.AddHostedService(sp => sp.GetRequiredService<IpListUpdateJob>());

    services.TryAddSingleton(sp => new AccessLog(
      sp.GetRequiredService<TimeProvider>(),
      sp.GetRequiredService<IIpAccessObserver>(),
      sp.GetRequiredService<ILogger<AccessLog>>()));
    // IAccessLog forwards to the concrete AccessLog singleton, so both types give the same
    // instance and share its state.
    services.TryAddSingleton<IAccessLog>(sp => sp.GetRequiredService<AccessLog>());

    services.AddHostedService<AccessLogWriter>();

    return services;
  }

  /// <summary>
  /// Adds the administration of stored access rules and per-person addresses.
  /// </summary>
  /// <remarks>
  /// Fails at startup, rather than on first use, if
  /// <see cref="StoredRulesOptions.MaxAge"/> is not positive or
  /// <see cref="StoredRulesOptions.IdentityClaim"/> is blank: that is a
  /// misconfiguration, and finding it from a request would answer the person
  /// asking with an arbitrary 500.
  /// </remarks>
  public static IServiceCollection AddIpAccessStoredRules(
    this IServiceCollection services,
    Action<StoredRulesOptions>? configure = null)
  {
    var stored = services
      .AddOptions<StoredRulesOptions>();
    if (configure is not null)
    {
      stored.Configure(configure);
    }

    stored
      .Validate(o => o.MaxAge > TimeSpan.Zero, $"{nameof(StoredRulesOptions)}.{nameof(StoredRulesOptions.MaxAge)} must be more than zero.")
      .Validate(
        o => !string.IsNullOrWhiteSpace(o.IdentityClaim),
        $"{nameof(StoredRulesOptions)}.{nameof(StoredRulesOptions.IdentityClaim)} may not be empty.")
      .ValidateOnStart();

    services.TryAddSingleton<TimeProvider>(TimeProvider.System);

    services.TryAddSingleton<IIpAccessPolicyStore, InMemoryIpAccessPolicyStore>();
    services.TryAddSingleton<IPersonAddressStore, InMemoryPersonAddressStore>();

    services.TryAddSingleton<Internal.StoredRulesCache>();
    // These use AddSingleton, not TryAdd, and are appended after any earlier registration. A
    // single resolve then returns these stored versions.
    services.AddSingleton<IIpAccessSettings, Internal.StoredIpAccessSettings>();
    services.AddSingleton<IUserAddresses, Internal.StoredUserAddresses>();

    // Added after the default, so that it is the one resolved.
    services.AddSingleton<IUserAddressSource, Internal.StoredUserAddressSource>();

    // IpAccessAdministration needs services that AddIpAccess registers, such as IpLists,
    // IUserAddressIndex and IpListUpdateJob. Without that call, resolving it fails.
    services.TryAddSingleton(sp => new IpAccessAdministration(
      sp.GetRequiredService<IIpAccessPolicyStore>(),
      sp.GetRequiredService<IPersonAddressStore>(),
      sp.GetRequiredService<Internal.StoredRulesCache>(),
      sp.GetRequiredService<IUserAddressIndex>(),
      sp.GetRequiredService<IpLists>(),
      sp.GetRequiredService<Internal.IpListUpdateJob>(),
      sp.GetRequiredService<IOptions<IpAccessOptions>>(),
      sp.GetRequiredService<IOptions<StoredRulesOptions>>(),
      sp.GetRequiredService<TimeProvider>()));

    return services;
  }

  /// <summary>
  /// Wraps the request pipeline with the check: anyone the address rules refuse
  /// is turned away before reaching the rest of the pipeline.
  /// </summary>
  public static IApplicationBuilder UseIpAccess(this IApplicationBuilder app)
  {
    return app.UseMiddleware<IpAccessMiddleware>();
  }

  /// <summary>
  /// Checked at startup, so a path which will never admit anybody is found out
  /// from the application's own console rather than a visitor's stack trace.
  /// </summary>
  private sealed class PathsAreValid : IValidateOptions<IpAccessOptions>
  {
    public ValidateOptionsResult Validate(string? name, IpAccessOptions options)
    {
      // Every bad path is collected, not just the first, so one startup failure lists them all.
      List<string> problems = options.ExemptPaths
        .Select(p =>
        {
          string? problem = IpAccessOptions.PathProblem(p);
          return problem is null ? null : $"IpAccess:{nameof(IpAccessOptions.ExemptPaths)}: an exempt path {problem}";
        })
        .OfType<string>()
        .ToList();

      return problems.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(problems);
    }
  }

  /// <summary>
  /// Turns on <see cref="IpAccessOptions.AlwaysAllowLocalhost"/> when the host is
  /// known to be running in development; anywhere else the configuration decides.
  /// </summary>
  private sealed class LocalhostInDevelopment(IHostEnvironment? environment = null) :
    IPostConfigureOptions<IpAccessOptions>
  {
    /// <summary>
    /// Here the post-configure only ever turns the setting on, never off. Outside development, or
    /// with no environment registered, the configured value stays.
    /// </summary>
    public void PostConfigure(string? name, IpAccessOptions options)
    {
      // On the host's own word rather than the configuration's.
      if (environment is not null && environment.IsDevelopment())
      {
        options.AlwaysAllowLocalhost = true;
      }
    }
  }
}
