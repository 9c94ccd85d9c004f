/*
 * Entry point: sets up Serilog and stops if another process with the same name is running. It then
 * prints the version, initialises the principal source, and builds and runs the web host until
 * shutdown. The exit code reports the outcome: 0 after a normal stop, 1 for a second instance, and
 * 2 when building or running the host threw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AuthenticationProxy
{
    internal class Program
    {
        public static int Main(string[] args)
        {
            // Logging is set up first because UseSerilog without arguments uses this static
            // Log.Logger.
            InitializeLog();

            if (!IsSingleInstance())
            {
                Console.WriteLine("Eine andere Instanz von Authentication Proxy ist bereits gestartet.");
                return 1;
            }

            // Falls back to '???' when there is no entry assembly or no file version attribute.
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "???";

            Console.WriteLine($"Authentication Proxy v.{version} gestartet am {DateTime.Now:g}.");

            Proxy.PrincipalSource.Initialize();

            try
            {
                // The content root is the folder holding the entry assembly rather than the
                // working directory.
                var applicationDirectory = GetApplicationDirectory();

                CreateHostBuilder(args)
                    .UseContentRoot(applicationDirectory)
                    .Build()
                    .LogStartParameters()
                    .Run();

                Console.WriteLine("Authentication Proxy wurde beendet.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 2;
            }
        }

        private static void InitializeLog()
        {
            Log.Logger = new LoggerConfiguration()
               .Configure()
               .CreateLogger();
        }

        private static bool IsSingleInstance()
        {
            var processName = Process.GetCurrentProcess().ProcessName;
            var processes = Process.GetProcessesByName(processName);

            // The current process is among the matches, so exactly one means no other process
            // shares its name.
            return processes.Length == 1;
        }

        public static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args)
                    .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
                    .UseSerilog();

        private static string GetApplicationDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }
    }
}
