/*
 * Adapts the IHubContext of ApiRtsHub to IHubContextDecorator by passing its Clients and Groups
 * straight through. Code running outside a hub invocation can then address clients and groups
 * through the same interface that the hub itself implements.
 */
using Microsoft.AspNetCore.SignalR;

namespace Jalvavik.Api.Rts
{
    /// <summary>
    /// The decorator of IHubContext.
    /// </summary>
    internal sealed class HubContextDecorator<TApiRtsConfigurator, TClientConnectionInfo> : IHubContextDecorator
        where TApiRtsConfigurator : class, IApiRtsConfigurator<TClientConnectionInfo>
        where TClientConnectionInfo : ClientConnectionInfo
    {
        private readonly IHubContext<ApiRtsHub<TApiRtsConfigurator, TClientConnectionInfo>> _hubContext;

        public HubContextDecorator(IHubContext<ApiRtsHub<TApiRtsConfigurator, TClientConnectionInfo>> hubContext)
        {
            _hubContext = hubContext;
        }

        public IHubClients<IClientProxy> Clients => _hubContext.Clients;

        public IGroupManager Groups => _hubContext.Groups;
    }
}
