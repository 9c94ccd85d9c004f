/*
 * Holds Serilog levels keyed by string; the map starts empty rather than null.
 */
using System.Collections.Generic;
using Serilog.Events;

namespace AuthenticationProxy.Options
{
    public class LoggingOptions
    {
        public Dictionary<string, LogEventLevel> LogLevel { get; set; } = new Dictionary<string, LogEventLevel>();
    }
}
