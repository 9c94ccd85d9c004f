/*
 * Registers the proxy's services in two groups. The authentication group binds
 * AuthenticationProxyOptions and places one AuthenticationManager singleton behind both the
 * authenticator and callback interfaces. It also adds the memory cache, the context accessor and
 * the client manager. The proxy group adds the principal source, the middleware and a transient
 * internal proxy.
 */
using System;
using Microsoft.Extensions.DependencyInjection.Extensions;
using AuthenticationProxy.Options;
using AuthenticationProxy.Proxy;
using System.Net.Http;
using AuthenticationProxy.IO;
using AuthenticationProxy.Security;
using AuthenticationProxy.Services;

namespace Microsoft.Extensions.DependencyInjection
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Options;

    internal static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAuthenticationManager(this IServiceCollection services, IConfiguration configuration)
        {
            // Given the configuration root, the options are read from its AuthenticationProxy
            // section; a section passed in directly is bound as it is.
            if (configuration is IConfigurationRoot)
            {
                configuration = configuration.GetSection("AuthenticationProxy");
            }

            // The bind runs when the options are first resolved, using the captured configuration.
            return services.AddAuthenticationManager(options => configuration.Bind(options));
        }

        public static IServiceCollection AddAuthenticationManager(this IServiceCollection services, Action<AuthenticationProxyOptions> configure)
        {
            services.AddSingleton<AuthenticationManager>();
            // Both interfaces resolve to the same AuthenticationManager instance, so state set
            // through one is visible through the other. TryAdd keeps any earlier registration of
            // either interface.
            services.TryAddSingleton<IAuthenticator>(s => s.GetRequiredService<AuthenticationManager>());
            services.TryAddSingleton<IAuthenticationCallback>(s => s.GetRequiredService<AuthenticationManager>());

            services.TryAddTransient<IWebBrowser, DefaultWebBrowser>();

            services.AddMemoryCache();
            services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();

            services.AddSingleton<IProxyClientManager, ProxyClientManager>();

            services.Configure<AuthenticationProxyOptions>(configure);

            return services;
        }

        public static IServiceCollection AddProxy(this IServiceCollection services)
        {
            services.AddSingleton<PrincipalSource>();
            services.AddSingleton<CustomProxyMiddleware>();
            // Transient, so each resolution creates a new InternalProxy.
            services.AddTransient<InternalProxy>();

            return services;
        }
    }
}
