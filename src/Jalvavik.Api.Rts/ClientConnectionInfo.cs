/*
 * Base for the per-connection data the hub caches and groups by.
 */
namespace Jalvavik.Api.Rts
{
    public abstract class ClientConnectionInfo
    {
        public abstract string ConnectionId { get; }
        public abstract string GroupName { get; }
    }
}
