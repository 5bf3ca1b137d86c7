/*
 * Holds the channel name on which connection errors reach clients.
 */
namespace Jalvavik.Api.Rts
{
    public class ApiRtsChannels
    {
        public const string Errors = "errors";
    }
}
