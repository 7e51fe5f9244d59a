using System.Collections.Generic;

namespace TortaNex.Handlers
{
    /// <summary>
    /// One entry of the error catalogue: the logged text, where it comes from, whether the user is
    /// told, the short notice shown to the user and the code.
    /// </summary>
    public class ErrMessage
    {
        public string Message { get; set; }

        public string Source { get; set; }

        public bool Notify { get; set; }

        public string UserNotice { get; set; }

        public string Code { get; set; }

        public ErrMessage(string message, string source, bool notify, string userNotice, string code)
        {
            Message = message;
            Source = source;
            Notify = notify;
            UserNotice = userNotice;
            Code = code;
        }
    }

    /// <summary>
    /// The saved form of the error catalogue: its version and the entries by code.
    /// </summary>
    public class ErrorMessagesJson
    {
        public int Version { get; set; }

        public Dictionary<string, ErrMessage> Messages { get; set; } = new Dictionary<string, ErrMessage>();

        public void InjectBaseMessages(Dictionary<string, ErrMessage> messages)
        {
            Messages = new Dictionary<string, ErrMessage>(messages);
        }

        public Dictionary<string, ErrMessage> ExtractMessages()
        {
            return new Dictionary<string, ErrMessage>(Messages);
        }
    }
}
