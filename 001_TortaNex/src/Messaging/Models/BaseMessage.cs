/*
 * Minimal message shape: only a Type string, which is null by default.
 */
using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class BaseMessage
    {
        public string Type { get; set; }
        public BaseMessage() { }

    }
}
