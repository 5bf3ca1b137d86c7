/*
 * Registers one ApiMemoryCache instance as the singleton IApiMemoryCache for the given key and
 * value types, with options filled in once by the caller's delegate at registration time.
 */
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Core.Cache;

namespace Jalvavik.Api.Core.Dependency
{
    public static class ApiMemoryCacheInjectorExtension
    {
        public static IServiceCollection AddApiMemoryCacheSupport<TKey, TValue>(this IServiceCollection services, Action<ApiMemoryCacheOptions> configure)
        {
            var options = new ApiMemoryCacheOptions();
            configure(options);

            services.AddSingleton<IApiMemoryCache<TKey, TValue>>(new ApiMemoryCache<TKey, TValue>(options));

            return services;
        }
    }
}
