/*
 * Registers the cache, configurator, hub sender and SignalR for one client info type, and maps the
 * hub to a route; both generic methods must use the same TClientConnectionInfo so the hub finds
 * its cache and configurator.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Dependency;
using Jalvavik.Api.Rts;

namespace Jalvavik.Api.Rts.Dependency
{
    public static class ApiRtsInjectorExtension
    {
        public static IServiceCollection AddApiRts<TApiRtsConfigurator, TClientConnectionInfo>(this IServiceCollection services)
            where TApiRtsConfigurator : class, IApiRtsConfigurator<TClientConnectionInfo>
            where TClientConnectionInfo : ClientConnectionInfo
        {
            services.AddApiMemoryCacheSupport<string, TClientConnectionInfo>(o => o.DataExpirationSeconds = -1);

            // Transient, but each instance wraps the hub context resolved from the container.
            services.AddTransient<IHubContextDecorator, HubContextDecorator<TClientConnectionInfo>>();

            services.AddTransient<IApiRtsConfigurator<TClientConnectionInfo>, TApiRtsConfigurator>();

            // Built with no caller context, so GetHttpContext and GetServiceProvider on this
            // instance return null; sends go through the hub context.
            services.AddTransient<IApiRtsHub<TClientConnectionInfo>>(x => new ApiRtsHubDecorator<TClientConnectionInfo>(
                x.GetRequiredService<IHubContextDecorator>(),
                x.GetRequiredService<IApiMemoryCache<string, TClientConnectionInfo>>(),
                null
                ));

            services.AddSignalR();

            return services;
        }

        public static IEndpointRouteBuilder UseApiRts<TClientConnectionInfo>(this IEndpointRouteBuilder app, string endpointRoute)
            where TClientConnectionInfo : ClientConnectionInfo
        {
            app.MapHub<ApiRtsHub<TClientConnectionInfo>>(endpointRoute);

            return app;
        }
    }
}
