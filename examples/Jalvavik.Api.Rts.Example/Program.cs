/*
 * Runs a minimal web app that hosts the real-time hub at /rts for ExampleClient connections. It
 * also adds a POST endpoint that pushes a text to one group of connected clients.
 * ExampleConfigurator admits clients by their user query value and announces each join and leave
 * to every client.
 */
using Microsoft.AspNetCore.SignalR;
using Jalvavik.Api.Rts;
using Jalvavik.Api.Rts.Dependency;
using Jalvavik.Api.Rts.Example;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddApiRts<ExampleConfigurator, ExampleClient>();

var app = builder.Build();

app.UseApiRts<ExampleClient>("/rts");

// The text is bound from the query string, so POST /messages/red?text=hi sends hi on the messages
// channel to the clients whose GroupName is red.
app.MapPost("/messages/{group}", (string group, string text, IApiRtsHub<ExampleClient> hub) =>
    hub.SendToClientsGroupAsync(group, "messages", text));

app.Run();

namespace Jalvavik.Api.Rts.Example
{
    public class ExampleClient : ClientConnectionInfo
    {
        public ExampleClient(string connectionId, string userName, string groupName)
        {
            ConnectionId = connectionId;
            UserName = userName;
            GroupName = groupName;
        }

        public override string ConnectionId { get; }

        public string UserName { get; }

        public override string GroupName { get; }
    }

    public class ExampleConfigurator : IApiRtsConfigurator<ExampleClient>
    {
        public bool UseAuthenticationOnConnect => true;

        public Task<ExampleClient> IsAuthenticatedAsync(HubCallerContext context)
        {
            var query = context.GetHttpContext().Request.Query;
            string user = query["user"];

            // A missing or empty user value yields null, which refuses the client; a missing group
            // value gives a client whose GroupName is null.
            return Task.FromResult(string.IsNullOrEmpty(user) ? null : new ExampleClient(context.ConnectionId, user, query["group"]));
        }

        public async Task ConnectionChangedAsync(IApiRtsHub<ExampleClient> hub, ExampleClient client, bool isConnected)
        {
            await hub.SendToClientsAsync("presence", $"{client.UserName} {(isConnected ? "joined" : "left")}");
        }
    }
}
