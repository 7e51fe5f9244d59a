/*
 * Outcome levels that ISocketServer.SendMessageAck sends back for a received message.
 */
namespace TortaNex.Messaging
{
    public enum AcknowledgeMessageType
    {
        Acknowledged,
        Error,
        CriticalError
    }
}
