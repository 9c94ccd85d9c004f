/*
 * Configures the web application. Services: controllers, logging options, the authentication
 * manager and the proxy. The pipeline adds request logging only when configured, and sends
 * everything under the configured proxy path first to the controllers, then to the proxy
 * middleware.
 */
using AuthenticationProxy.Extensions;
using AuthenticationProxy.Proxy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AuthenticationProxy.Options;
using Microsoft.Extensions.Options;
using Serilog;

namespace AuthenticationProxy
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();

            services.Configure<LoggingOptions>(options => Configuration.GetSection("Logging").Bind(options));

            services.AddAuthenticationManager(Configuration);

            services.AddProxy();

            // Registered after the bindings above, so its configure steps run after them.
            services.ConfigureOptions<OptionsConfigurator>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IOptions<AuthenticationProxyOptions> options, IOptions<LoggingOptions> logOptions)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Request logging is enabled only when the Logging section names this middleware's
            // source, at whatever level.
            if (logOptions.Value.LogLevel.ContainsKey("Serilog.AspNetCore.RequestLoggingMiddleware"))
            {
                app.UseSerilogRequestLogging();
            }

            app.UseRouting();

            // Map strips the proxy path from the request path inside the branch; requests that no
            // controller matches fall through to UseProxy.
            app.Map(options.Value.ProxyPath, mappedApp =>
            {
                mappedApp.UseRouting();

                mappedApp.UseEndpoints(endpoints =>
                {
                    endpoints.MapControllers();
                });

                mappedApp.UseProxy();
            });
        }
    }
}
