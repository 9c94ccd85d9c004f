/*
 * Configures Serilog from the Logging section of appsettings.json, which is read on its own so
 * this can run before the host is built. A console sink with a short timestamped template is also
 * added.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;

namespace Serilog
{
    using AuthenticationProxy.Options;

    internal static class LoggerConfigurationExtensions
    {
        public static LoggerConfiguration Configure(this LoggerConfiguration logBuilder)
        {
            var configuration = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();

            var loggingOptions = configuration
                .GetSection("Logging")
                .Get<LoggingOptions>();

            // The 'Default' entry sets the global minimum level, and every other entry becomes a
            // per-source override. For example, Microsoft: Warning raises the level only for
            // loggers under that prefix.
            var defaultLevels = loggingOptions.LogLevel.Where(item => item.Key == "Default").ToList();
            var overrideLevels = loggingOptions.LogLevel.Except(defaultLevels).ToList();

            logBuilder
                .MinimumLevel.Is(defaultLevels.FirstOrDefault().Value);

            overrideLevels
                .ForEach(level => logBuilder
                .MinimumLevel.Override(level.Key, level.Value));

            logBuilder
                .WriteTo
                .Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:j}{NewLine}{Exception}");

            return logBuilder;
        }
    }
}
