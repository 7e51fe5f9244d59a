/*
 * Pairs a message string with a client ID; the empty constructor leaves Message null and ClientId
 * 0.
 */
using System.Net.Sockets;


namespace TortaNex.Messaging.Models
{
    public class QueueMessage
    {
        public int ClientId { get; set; }
        public string Message { get; set; }
        public QueueMessage() { }

        public QueueMessage(int clientId, string message)
        {
            ClientId = clientId;
            Message = message;
        }
    }
}
