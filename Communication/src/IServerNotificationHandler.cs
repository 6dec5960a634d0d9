/*
 * Contract for handlers that map one CommandPacket to a returned CommandPacket.
 */
namespace Communication
{
    public interface IServerNotificationHandler
    {
        CommandPacket Route(CommandPacket command);
    }
}
