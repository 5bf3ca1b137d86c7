/*
 * SignalR hub that, when the configurator asks for it, authenticates each connection, caches its
 * client info in a memory cache, joins it to its group and reports the change, then removes the
 * entry and reports again on disconnect. ApiRtsHubDecorator reads the same cache to target
 * clients. The hub exposes its own Clients and Groups through IHubContextDecorator, so a decorator
 * built from it can send during connection events.
 */
using Microsoft.AspNetCore.SignalR;
using Jalvavik.Api.Core.Cache;

namespace Jalvavik.Api.Rts
{
    internal sealed  class ApiRtsHub<TClientConnectionInfo> : Hub, IHubContextDecorator
        where TClientConnectionInfo : ClientConnectionInfo
    {
        private readonly IApiMemoryCache<string, TClientConnectionInfo> _connectionsCache;
        private readonly IApiRtsConfigurator<TClientConnectionInfo> _configurator;

        public ApiRtsHub(IApiMemoryCache<string, TClientConnectionInfo> apiMemoryCache, IApiRtsConfigurator<TClientConnectionInfo> configurator)
        {
            _connectionsCache = apiMemoryCache;
            _configurator = configurator;
        }

        public async override Task OnConnectedAsync()
        {
            if (_configurator.UseAuthenticationOnConnect)
            {
                var clientInfo = await _configurator.IsAuthenticatedAsync(Context);

                if (clientInfo is not null)
                {
                    // Keyed by the configurator's ConnectionId, while disconnect looks entries up
                    // by Context.ConnectionId, so the two must match for the entry to be removed.
                    _connectionsCache.AddOrUpdate(clientInfo.ConnectionId, clientInfo);

                    if (!string.IsNullOrEmpty(clientInfo.GroupName))
                        await Groups.AddToGroupAsync(clientInfo.ConnectionId, clientInfo.GroupName);

                    await base.OnConnectedAsync();

                    // Runs after caching and grouping, so the handler can already reach this
                    // client through the decorator.
                    await _configurator.ConnectionChangedAsync(AsIApiRtsHub(Context), clientInfo, true);
                }
                else
                {
                    // The error is sent before Abort, while the connection is still open.
                    await Clients.Caller.SendAsync(ApiRtsChannels.Errors, "Invalid token, failed to connect to SignalR hub!");

                    Context.Abort();
                }
            }
            else
            {
                // Nothing is cached or grouped here, so SendToClientAsync finds none of these
                // clients.
                await base.OnConnectedAsync();
            }
        }

        public async override Task OnDisconnectedAsync(Exception exception)
        {
            if (_configurator.UseAuthenticationOnConnect)
            {
                if(_connectionsCache.TryGetValue(Context.ConnectionId, out var cacheEntry))
                {
                    _connectionsCache.TryRemove(cacheEntry.Content.ConnectionId, out _);

                    await _configurator.ConnectionChangedAsync(AsIApiRtsHub(Context), cacheEntry.Content, false);
                }
            }

            await base.OnDisconnectedAsync(exception);
        }

        private IApiRtsHub<TClientConnectionInfo> AsIApiRtsHub(HubCallerContext hubCallerContext)
        {
            return new ApiRtsHubDecorator<TClientConnectionInfo>(this, _connectionsCache, hubCallerContext);
        }

        IHubClients<IClientProxy> IHubContextDecorator.Clients => Clients;

        IGroupManager IHubContextDecorator.Groups => Groups;
    }
}
