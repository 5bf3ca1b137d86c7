/*
 * Contract the hub calls to authenticate a connecting client and to report its connects and
 * disconnects.
 */
using Microsoft.AspNetCore.SignalR;

namespace Jalvavik.Api.Rts
{
    public interface IApiRtsConfigurator<TClientConnectionInfo>
        where TClientConnectionInfo : ClientConnectionInfo
    {
        bool UseAuthenticationOnConnect { get; }
        Task ConnectionChangedAsync(IApiRtsHub<TClientConnectionInfo> Hub, TClientConnectionInfo Client, bool IsConnected);
        /// <summary>
        /// Returning null makes the hub reject and abort the connection.
        /// </summary>
        Task<TClientConnectionInfo> IsAuthenticatedAsync(HubCallerContext context);
    }
}
