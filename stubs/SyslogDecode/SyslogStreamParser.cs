// Stand-in for the SyslogDecode package (not served by any registry here).
using System;
using SyslogDecode.Common;
using SyslogDecode.Model;

namespace SyslogDecode.Parsing
{
    /// <summary>
    /// Parses each datagram handed to it and raises ItemProcessed for every message it could read.
    /// </summary>
    public class SyslogStreamParser
    {
        public event EventHandler<ItemEventArgs<ParsedSyslogMessage>> ItemProcessed;

        public void Process(string datagram)
        {
            var parsed = SyslogParser.Parse(datagram);
            if (parsed != null)
            {
                ItemProcessed?.Invoke(this, new ItemEventArgs<ParsedSyslogMessage>(parsed));
            }
        }
    }
}
