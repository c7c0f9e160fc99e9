using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Settings.Configuration;

namespace Galdetix.LightningEye.Shared.Logging;

/// <summary>
/// Provides helpers for integrating Serilog with host builders and applying environment/package enrichment.
/// </summary>
public static class LoggingSetup
{
    /// <summary>
    /// Retrieves the application version from the entry or executing assembly metadata.
    /// </summary>
    /// <returns>Version string in form Major.Minor.Build (e.g. 1.0.2) or 0.0.0 when not available.</returns>
    public static string GetApplicationVersion()
    {
        // The entry assembly can be null when the process was not started from a managed
        // executable, so the version falls back to this shared library's own version.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Writes a startup entry containing the application name and version to the static Serilog logger.
    /// </summary>
    /// <param name="appName">Application name to include in the entry.</param>
    public static void LogApplicationStartup(string appName)
    {
        var version = GetApplicationVersion();
        Log.Information("Application started - {AppName} v{Version}", appName, version);
    }

    /// <summary>
    ///     Adds the embedded shared loggingSettings.json stream to the configuration builder (used by console apps before
    ///     host creation).
    /// </summary>
    /// <param name="cfg">Configuration builder instance being constructed.</param>
    /// <returns>The same configuration builder for fluent chaining.</returns>
    /// <exception cref="FileNotFoundException">Thrown when the embedded logging settings file is missing.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the embedded stream cannot be read.</exception>
    public static IConfigurationBuilder AddSharedLoggingSettings(this IConfigurationBuilder cfg)
    {
        var assembly = typeof(LoggingSetup).Assembly;
        // SingleOrDefault throws InvalidOperationException if two embedded resources end with
        // loggingSettings.json, so exactly one must be embedded.
        var resName = assembly.GetManifestResourceNames()
                             .SingleOrDefault(n => n.EndsWith("loggingSettings.json", StringComparison.OrdinalIgnoreCase))
                   ?? throw new FileNotFoundException("Embedded loggingSettings.json not found. Ensure it is marked as EmbeddedResource.");
        
        // The stream is not disposed here because the JSON provider reads it when the
        // configuration is built, after this method returns.
        var stream = assembly.GetManifestResourceStream(resName);
        if (stream is null || !stream.CanRead)
            throw new InvalidOperationException("Embedded resource stream not readable: " + resName);
        
        return cfg.AddJsonStream(stream);
    }

    /// <summary>
    ///     Adds Serilog to the generic host builder using configuration from appsettings.json (preferred at app startup).
    ///     Reads the Serilog section only (not a second misaligned loggingSettings configuration).
    /// </summary>
    /// <param name="host">Host builder being configured.</param>
    /// <returns>The same host builder for fluent chaining.</returns>
    public static IHostBuilder UseLogging(this IHostBuilder host) =>
        host.UseSerilog((ctx, services, lc) =>
        {
            // Read only the Serilog section from loaded appsettings.json
            // For single-file publish, explicitly include the File sink assembly to ensure it is loaded
            if (!string.IsNullOrEmpty(AppContext.BaseDirectory) && typeof(LoggingSetup).Assembly.Location == string.Empty)
            {
                // Single-file publish detected - explicitly reference the File sink assembly
                var readerOptions = new ConfigurationReaderOptions(
                    typeof(Serilog.FileLoggerConfigurationExtensions).Assembly
                );
                // An empty assembly Location means the code runs from a single-file bundle, where
                // the File sink assembly is not found by scanning and must be passed in
                // explicitly.
                lc.ReadFrom.Configuration(ctx.Configuration, readerOptions);
            }
            else
            {
                // Standard configuration reading
                lc.ReadFrom.Configuration(ctx.Configuration);
            }
            // Services are read after the configuration so that enrichers or sinks registered in
            // the container are added on top of the configured ones.
            lc.ReadFrom.Services(services);
            // Enrichment is applied last so the App, Class and Version properties are present
            // regardless of what the configuration supplies.
            lc.ApplyEnrichment(ctx.HostingEnvironment.ApplicationName);
        }, writeToProviders: false);
    
    /// <summary>
    ///     Applies shared enrichment: FromLogContext, ApplicationName property, ClassName, Version.
    /// </summary>
    /// <param name="lc">Serilog logger configuration under construction.</param>
    /// <param name="appName">Application name (use hostingEnvironment.ApplicationName).</param>
    /// <returns>The same <see cref="LoggerConfiguration"/> instance for fluent chaining.</returns>
    public static LoggerConfiguration ApplyEnrichment(this LoggerConfiguration lc, string appName) =>
        lc.Enrich.FromLogContext()
          .Enrich.WithProperty("App", appName)
          .Enrich.With<ClassNameEnricher>()
          .Enrich.With<VersionEnricher>();

    /// <summary>
    /// Locates the first File sink entry (appsettings style) and replaces its path Arg with the absolute path.
    /// </summary>
    /// <param name="configuration">The configuration that contains Serilog:WriteTo entries.</param>
    /// <param name="absoluteLogPath">The normalized absolute path to assign.</param>
    public static void SetFileSinkPath(IConfiguration configuration, string absoluteLogPath)
    {
        // Keys are matched as in appsettings, e.g. Serilog:WriteTo:0:Name = "File" leads to
        // Serilog:WriteTo:0:Args:path being overwritten.
        var writeTo = configuration.GetSection("Serilog:WriteTo");
        // With no WriteTo section, nothing is changed and no File sink entry is created.
        if (!writeTo.Exists()) return;
        foreach (var entry in writeTo.GetChildren())
        {
            if (string.Equals(entry["Name"], "File", StringComparison.OrdinalIgnoreCase))
            {
                // This must run before the logger reads the configuration; a later change does not
                // affect an already built logger.
                configuration[entry.Path + ":Args:path"] = absoluteLogPath;
                break; // single file sink expected
            }
        }
    }
}
