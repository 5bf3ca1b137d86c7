/*
 * Integration tests that drive the hub end to end. Each test starts its own RtsHost, connects
 * SignalR clients with a query string, and checks what the clients receive and what the
 * configurator reports through Events. Reading a change event after each connect waits until the
 * configurator has reported that connection before anything is sent.
 */
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Core.Cache;

namespace Jalvavik.Api.Rts.Tests
{
    public class ApiRtsHubTests
    {
        [Fact]
        public async Task AuthenticatedClientIsAnnouncedAndJoinsItsGroup()
        {
            await using var host = new RtsHost();
            var red = await host.ConnectAsync("?group=red");
            var connected = await host.Events.NextChangeAsync();
            var blue = await host.ConnectAsync("?group=blue");
            await host.Events.NextChangeAsync();

            Assert.True(connected.IsConnected);
            Assert.Equal(red.Hub.ConnectionId, connected.Client.ConnectionId);
            Assert.Equal("red", connected.HttpContext.Request.Query["group"]);
            // The service provider handed to the configurator resolves the same Events singleton
            // the host registered.
            Assert.Same(host.Events, connected.Services.GetService<Events>());

            await host.Hub.SendToClientsGroupAsync("red", "messages", "to red");
            await host.Hub.SendToClientsAsync("messages", "all");

            // Red gets the group message before the broadcast; blue's list would start with to red
            // if the group send had reached it.
            Assert.Equal(new[] { "messages:to red", "messages:all" }, await red.ReceiveUntilAsync("messages:all"));
            Assert.Equal(new[] { "messages:all" }, await blue.ReceiveUntilAsync("messages:all"));
        }

        [Fact]
        public async Task RefusedClientIsToldAndClosed()
        {
            await using var host = new RtsHost();
            var client = await host.ConnectAsync("");

            // An empty query has no group, so the configurator returns null, and the client gets
            // this text on the errors channel before the server closes it.
            Assert.Equal("errors:Invalid token, failed to connect to SignalR hub!", await client.ReceiveAsync());
            await client.Closed.Task.WaitAsync(RtsHost.Timeout);
        }

        [Fact]
        public async Task WithoutAuthenticationOnlySendToAllReachesTheClient()
        {
            await using var host = new RtsHost(useAuthentication: false);
            var client = await host.ConnectAsync("?group=red");
            // No change event is awaited here; an invocation round trip marks the connection as
            // handled instead.
            await client.WaitConnectedAsync();

            await host.Hub.SendToClientAsync(client.Hub.ConnectionId, "messages", "to client");
            await host.Hub.SendToClientsAsync("messages", "selected", _ => true);
            await host.Hub.SendToClientsGroupAsync("red", "messages", "to red");
            await host.Hub.SendToClientsAsync("messages", "all");

            // With authentication off, the per-connection, selector and group sends reach nothing,
            // and the configurator is never asked to authenticate.
            Assert.Equal(new[] { "messages:all" }, await client.ReceiveUntilAsync("messages:all"));
            Assert.Equal(0, host.Events.AuthenticationsAsked);
        }

        [Fact]
        public async Task DisconnectedClientIsAnnouncedAndForgotten()
        {
            await using var host = new RtsHost();
            var client = await host.ConnectAsync("?group=red");
            var connectionId = (await host.Events.NextChangeAsync()).Client.ConnectionId;

            await client.Hub.StopAsync();
            var disconnected = await host.Events.NextChangeAsync();

            Assert.False(disconnected.IsConnected);
            Assert.Equal(connectionId, disconnected.Client.ConnectionId);
            // After the disconnect, the client is no longer found in the library's cache keyed by
            // connection id.
            Assert.False(host.Services.GetRequiredService<IApiMemoryCache<string, TestClient>>().TryGetValue(connectionId, out _));
        }

        [Fact]
        public async Task HubFromServicesSendsToTheClientsItNames()
        {
            await using var host = new RtsHost();
            var red = await host.ConnectAsync("?group=red");
            await host.Events.NextChangeAsync();
            var blue = await host.ConnectAsync("?group=blue");
            await host.Events.NextChangeAsync();
            var hub = host.Hub;

            await hub.SendToClientAsync(red.Hub.ConnectionId, "messages", "to red client");
            // An unknown connection id does not throw and reaches no one.
            await hub.SendToClientAsync("unknown", "messages", "to nobody");
            await hub.SendToClientsAsync("messages", "selected blue", x => x.GroupName == "blue");
            await hub.SendToClientsAsync("messages", "all");

            Assert.Equal(new[] { "messages:to red client", "messages:all" }, await red.ReceiveUntilAsync("messages:all"));
            Assert.Equal(new[] { "messages:selected blue", "messages:all" }, await blue.ReceiveUntilAsync("messages:all"));
            // Outside a hub call there is no HTTP context.
            Assert.Null(hub.GetHttpContext());
        }

        [Fact]
        public void OptionsNeedAConfigurator()
        {
            var options = new ApiRtsOptions<TestConfigurator, TestClient>();

            // Validate throws until a configurator is set, and SetConfigurator rejects null.
            Assert.Throws<InvalidOperationException>(options.Validate);
            Assert.Throws<ArgumentNullException>(() => options.SetConfigurator(null));

            options.SetConfigurator(new TestConfigurator(new Events()));
            options.Validate();
        }
    }
}
