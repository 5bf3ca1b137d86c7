/*
 * Lets configurator code send messages to clients, either through the live hub during connection
 * events or through the hub context when resolved from the container. Individual and
 * selector-based targets are looked up in the connection cache filled by ApiRtsHub, while group
 * and broadcast sends go straight to SignalR. The caller context is null when resolved from the
 * container, so the HTTP accessors then return null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Jalvavik.Api.Core.Cache;

namespace Jalvavik.Api.Rts
{
    public interface IApiRtsHub<TClientConnectionInfo>
        where TClientConnectionInfo : ClientConnectionInfo
    {
        IServiceProvider GetServiceProvider();
        HttpContext GetHttpContext();
        Task SendToClientAsync(string connectionId, string channel, object content);
        Task SendToClientsAsync(string channel, object content, Func<TClientConnectionInfo, bool> selector = null);
        Task SendToClientsGroupAsync(string groupName, string channel, object content);
    }

    /// <summary>
    /// Holds only references: the shared cache, the hub or hub context that supplies client
    /// proxies, and the optional caller context.
    /// </summary>
    internal sealed class ApiRtsHubDecorator<TClientConnectionInfo>
        : IApiRtsHub<TClientConnectionInfo>
            where TClientConnectionInfo : ClientConnectionInfo
    {
        private readonly IHubContextDecorator _hubContextDecorator;
        private readonly IApiMemoryCache<string, TClientConnectionInfo> _connectionsCache;
        private readonly HubCallerContext _hubCallerContext;

        public ApiRtsHubDecorator(IHubContextDecorator hubContextDecorator, IApiMemoryCache<string, TClientConnectionInfo> apiMemoryCache, HubCallerContext hubCallerContext)
        {
            _hubContextDecorator = hubContextDecorator;
            _connectionsCache = apiMemoryCache;
            _hubCallerContext = hubCallerContext;
        }

        public async Task SendToClientsAsync(string channel, object content, Func<TClientConnectionInfo, bool> selector = null)
        {
            // A null selector yields null here and falls through to a broadcast to every connected
            // client.
            var allClients = selector != null ? _connectionsCache.GetAllValues(selector) : null;

            if (allClients is not null)
            {
                foreach (var item in allClients)
                {
                    // Sends one at a time, awaiting each, so a failed send stops the remaining
                    // ones.
                    await _hubContextDecorator.Clients.Client(item.ConnectionId).SendAsync(channel, content);
                }
            }
            else
            {
                await _hubContextDecorator.Clients.All.SendAsync(channel, content);
            }
        }

        public async Task SendToClientsGroupAsync(string groupName, string channel, object content)
        {
            await _hubContextDecorator.Clients.Group(groupName).SendAsync(channel, content);
        }

        public async Task SendToClientAsync(string connectionId, string channel, object content)
        {
            // Ids not in the cache, such as unauthenticated connections, are skipped without
            // error.
            if (_connectionsCache.TryGetValue(connectionId, out var client))
            {
                await _hubContextDecorator.Clients.Client(client.Content.ConnectionId).SendAsync(channel, content);
            }
        }

        public IServiceProvider GetServiceProvider()
        {
            // Null when there is no caller context or no HTTP context.
            return _hubCallerContext?.GetHttpContext()?.RequestServices;
        }

        public HttpContext GetHttpContext()
        {
            return _hubCallerContext?.GetHttpContext();
        }
    }
}
