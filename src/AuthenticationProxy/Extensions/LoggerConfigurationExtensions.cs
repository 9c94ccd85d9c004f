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

            var levels = loggingOptions.LogLevel.Where(item => item.Key == "Default").ToList();
            var consoleLogLevels = loggingOptions.LogLevel.Except(levels).ToList();

            logBuilder
                .MinimumLevel.Is(levels.FirstOrDefault().Value);

            consoleLogLevels
                .ForEach(lev => logBuilder
                .MinimumLevel.Override(lev.Key, lev.Value));

            logBuilder
                .WriteTo
                .Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:j}{NewLine}{Exception}");

            return logBuilder;
        }
    }
}
