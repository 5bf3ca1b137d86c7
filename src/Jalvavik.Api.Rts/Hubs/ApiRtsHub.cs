/*
 * Tracks authenticated SignalR connections for a configurator supplied through options. When the
 * configurator enables authentication on connect, each new connection is authenticated by the
 * configurator, then cached by connection id, added to its group if it has one, and reported to
 * the configurator. A connection that fails authentication gets an error message and is aborted.
 * On disconnect, a cached connection is removed and reported to the configurator before base
 * cleanup runs.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Jalvavik.Api.Core.Cache;

namespace Jalvavik.Api.Rts
{
    internal sealed class ApiRtsHub<TApiRtsConfigurator, TClientConnectionInfo> : Hub, IHubContextDecorator
        where TApiRtsConfigurator : class, IApiRtsConfigurator<TClientConnectionInfo>
        where TClientConnectionInfo : ClientConnectionInfo
    {
        private readonly ApiRtsOptions<TApiRtsConfigurator, TClientConnectionInfo> _options;
        private readonly IApiMemoryCache<string, TClientConnectionInfo> _connectionsCache;

        public ApiRtsHub(IOptions<ApiRtsOptions<TApiRtsConfigurator, TClientConnectionInfo>> options,
            IApiMemoryCache<string, TClientConnectionInfo> apiMemoryCache)
        {
            ArgumentNullException.ThrowIfNull(options);
            _connectionsCache = apiMemoryCache;
            _options = options.Value;
            // Validate throws InvalidOperationException when no configurator was set, so the hub
            // cannot be built without one.
            _options.Validate();
        }

        public override async Task OnConnectedAsync()
        {
            var configurator = _options.Configurator;

            // If UseAuthenticationOnConnect
            if (configurator.UseAuthenticationOnConnect)
            {
                var clientInfo = await configurator.IsAuthenticatedAsync(Context);
                if (clientInfo != null)
                {
                    // The entry is keyed by the connection id that the configurator returned, but
                    // OnDisconnectedAsync looks it up by Context.ConnectionId, so removal only
                    // finds it when the two ids are equal.
                    _connectionsCache.AddOrUpdate(clientInfo.ConnectionId, clientInfo);

                    // If has group name
                    if (!string.IsNullOrEmpty(clientInfo.GroupName))
                    {
                        await Groups.AddToGroupAsync(clientInfo.ConnectionId, clientInfo.GroupName);
                    }

                    await base.OnConnectedAsync();
                    // The configurator receives a decorator over this hub, the shared cache and
                    // the current caller context; true marks a connect.
                    await configurator.ConnectionChangedAsync(this.AsIApiRtsHub(Context), clientInfo, true);
                }
                else
                {
                    await Clients.Caller.SendAsync(ApiRtsChannels.Errors, "Invalid token, failed to connect to SignalR hub!");
                    // base.OnConnectedAsync is not reached on this path, and nothing is cached for
                    // the connection.
                    Context.Abort();
                }
            }
            else
            {
                // If not UseAuthenticationOnConnect
                await base.OnConnectedAsync();
            }
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            var configurator = _options.Configurator;
            // Connections that were never cached, whether because authentication failed or because
            // it is disabled, skip removal and the disconnect notification.
            if (configurator.UseAuthenticationOnConnect && _connectionsCache.TryGetValue(Context.ConnectionId, out var clientInfoCache))
            {
                _connectionsCache.TryRemove(clientInfoCache.Content.ConnectionId, out var _);
                await configurator.ConnectionChangedAsync(this.AsIApiRtsHub(Context), clientInfoCache.Content, false);
            }
            await base.OnDisconnectedAsync(exception);
        }

        private IApiRtsHub<TClientConnectionInfo> AsIApiRtsHub(HubCallerContext? hubCallerContext = null)
            => new ApiRtsHubDecorator<TClientConnectionInfo>(this, _connectionsCache, hubCallerContext);

        /// <summary>
        /// These explicit implementations hand out the hub's own Clients and Groups, so the
        /// decorator built by AsIApiRtsHub can address clients through this hub.
        /// </summary>
        IHubClients<IClientProxy> IHubContextDecorator.Clients => base.Clients;

        IGroupManager IHubContextDecorator.Groups => base.Groups;
    }
}
