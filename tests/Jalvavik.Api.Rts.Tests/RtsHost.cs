/*
 * Test harness for the hub: RtsHost runs the app on Kestrel with AddApiRts and UseApiRts,
 * TestConfigurator admits clients by their group query value, and TestConnection wraps a SignalR
 * client. Events is the state shared between server and tests. The configurator counts
 * authentication calls and writes a Change for each connect and disconnect, which tests read in
 * order with a timeout. Messages a client receives are buffered in a channel as channel:message
 * strings, so tests can compare whole sequences.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Jalvavik.Api.Rts.Dependency;

namespace Jalvavik.Api.Rts.Tests
{
    public class TestClient : ClientConnectionInfo
    {
        public TestClient(string connectionId, string groupName)
        {
            ConnectionId = connectionId;
            GroupName = groupName;
        }

        public override string ConnectionId { get; }

        public override string GroupName { get; }
    }

    public record Change(TestClient Client, bool IsConnected, HttpContext HttpContext, IServiceProvider Services);

    public class Events
    {
        public bool UseAuthentication = true;
        /// <summary>
        /// A field rather than a property, so Interlocked.Increment can take it by ref.
        /// </summary>
        public int AuthenticationsAsked;
        /// <summary>
        /// Unbounded, so TryWrite in the configurator succeeds without waiting for a reader.
        /// </summary>
        public readonly Channel<Change> Changes = Channel.CreateUnbounded<Change>();

        /// <summary>
        /// A missing event fails the test with a TimeoutException after ten seconds instead of
        /// hanging.
        /// </summary>
        public Task<Change> NextChangeAsync() => Changes.Reader.ReadAsync().AsTask().WaitAsync(RtsHost.Timeout);
    }

    /// <summary>
    /// Accepts a client that names its group in the query string, and records what the hub tells it.
    /// </summary>
    public class TestConfigurator : IApiRtsConfigurator<TestClient>
    {
        private readonly Events _events;

        public TestConfigurator(Events events)
        {
            _events = events;
        }

        public bool UseAuthenticationOnConnect => _events.UseAuthentication;

        public Task<TestClient> IsAuthenticatedAsync(HubCallerContext context)
        {
            Interlocked.Increment(ref _events.AuthenticationsAsked);
            string group = context.GetHttpContext().Request.Query["group"];

            return Task.FromResult(string.IsNullOrEmpty(group) ? null : new TestClient(context.ConnectionId, group));
        }

        public Task ConnectionChangedAsync(IApiRtsHub<TestClient> hub, TestClient client, bool isConnected)
        {
            // Captures the HTTP context and service provider as seen inside the callback, so tests
            // can inspect them later.
            _events.Changes.Writer.TryWrite(new Change(client, isConnected, hub.GetHttpContext(), hub.GetServiceProvider()));

            return Task.CompletedTask;
        }
    }

    public sealed class TestConnection
    {
        public readonly HubConnection Hub;
        /// <summary>
        /// RunContinuationsAsynchronously keeps a test awaiting Closed from running inline inside
        /// the client's Closed handler.
        /// </summary>
        public readonly TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Channel<string> _received = Channel.CreateUnbounded<string>();

        public TestConnection(string url)
        {
            Hub = new HubConnectionBuilder().WithUrl(url).Build();
            Hub.Closed += _ => Task.FromResult(Closed.TrySetResult());
            Hub.On<string>(ApiRtsChannels.Errors, message => _received.Writer.TryWrite("errors:" + message));
            Hub.On<string>("messages", message => _received.Writer.TryWrite("messages:" + message));
        }

        public Task<string> ReceiveAsync() => _received.Reader.ReadAsync().AsTask().WaitAsync(RtsHost.Timeout);

        /// <summary>
        /// Collects messages up to and including the first one equal to last, each read timing out
        /// after ten seconds; later messages stay buffered for the next read.
        /// </summary>
        public async Task<List<string>> ReceiveUntilAsync(string last)
        {
            var messages = new List<string>();

            do
            {
                messages.Add(await ReceiveAsync());
            }
            while (messages[^1] != last);

            return messages;
        }

        // The server answers an invocation only after its OnConnectedAsync has ended.
        public Task WaitConnectedAsync() => Assert.ThrowsAsync<HubException>(() => Hub.InvokeAsync("NoSuchMethod"));
    }

    /// <summary>
    /// The hub hosted the way a back end does: AddApiRts and UseApiRts on Kestrel.
    /// </summary>
    public sealed class RtsHost : IAsyncDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public readonly Events Events = new();
        private readonly WebApplication _app;

        public RtsHost(bool useAuthentication = true)
        {
            Events.UseAuthentication = useAuthentication;
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the OS choose a free port; ConnectAsync reads the bound address back
            // from _app.Urls.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            // The same Events instance the tests hold, so server-side services resolving Events
            // share its counter and channel.
            builder.Services.AddSingleton(Events);
            builder.Services.AddApiRts<TestConfigurator, TestClient>();

            _app = builder.Build();
            _app.UseApiRts<TestClient>("/rts");
            _app.Start();
        }

        public IServiceProvider Services => _app.Services;

        public IApiRtsHub<TestClient> Hub => Services.GetRequiredService<IApiRtsHub<TestClient>>();

        public async Task<TestConnection> ConnectAsync(string query)
        {
            // The query is appended as given, so it must start with ? or be empty.
            var connection = new TestConnection(_app.Urls.First() + "/rts" + query);
            await connection.Hub.StartAsync();

            return connection;
        }

        public ValueTask DisposeAsync() => _app.DisposeAsync();
    }
}
