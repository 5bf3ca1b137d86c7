/*
 * Adapts SignalR's hub context to IHubContextDecorator, the interface ApiRtsHub also implements,
 * so decorators can send from outside hub calls with the same code.
 */
using Microsoft.AspNetCore.SignalR;

namespace Jalvavik.Api.Rts
{
    internal interface IHubContextDecorator
    {
        IHubClients<IClientProxy> Clients { get; }
        IGroupManager Groups { get; }
    }

    internal sealed class HubContextDecorator<TClientConnectionInfo> : IHubContextDecorator
        where TClientConnectionInfo : ClientConnectionInfo
    {
        /// <summary>
        /// Supplied by SignalR's container registration for the mapped hub type.
        /// </summary>
        private readonly IHubContext<ApiRtsHub<TClientConnectionInfo>> _hubContext;

        public IHubClients<IClientProxy> Clients => _hubContext.Clients;

        public IGroupManager Groups => _hubContext.Groups;

        public HubContextDecorator(IHubContext<ApiRtsHub<TClientConnectionInfo>> hubContext)
        {
            _hubContext = hubContext;
        }
    }
}
