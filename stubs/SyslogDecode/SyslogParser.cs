// Stand-in for the SyslogDecode package (not served by any registry here): parses one datagram in
// either syslog form, RFC 5424 ("<PRI>1 TIMESTAMP HOST APP PROCID MSGID SD MSG") or
// RFC 3164 ("<PRI>Mmm dd hh:mm:ss HOST TAG: MSG").
using System;
using System.Text.RegularExpressions;
using SyslogDecode.Model;

namespace SyslogDecode
{
    public static class SyslogParser
    {
        private static readonly Regex Rfc5424 = new Regex(@"^1 (\S+) (\S+) (\S+) (\S+) (\S+) (-|\[.*?\](?:\[.*?\])*) ?(.*)$", RegexOptions.Singleline);
        private static readonly Regex Rfc3164 = new Regex(@"^([A-Z][a-z]{2} [ \d]\d \d\d:\d\d:\d\d) (\S+) ([^:\[\s]+)(?:\[([^\]]*)\])?: ?(.*)$", RegexOptions.Singleline);

        /// <summary>
        /// Returns null when the text does not start with a priority of 0 to 191.
        /// </summary>
        public static ParsedSyslogMessage Parse(string text)
        {
            var close = text.IndexOf('>');
            if (!text.StartsWith("<") || close < 2 || close > 4 || !int.TryParse(text.Substring(1, close - 1), out var pri) || pri > 191)
            {
                return null;
            }

            var parsed = new ParsedSyslogMessage { Facility = (Facility)(pri / 8), Severity = (Severity)(pri % 8) };
            var rest = text.Substring(close + 1).TrimEnd('\r', '\n', '\0');

            var match = Rfc5424.Match(rest);
            if (match.Success)
            {
                parsed.Header = new SyslogHeader { Timestamp = Field(match, 1), HostName = Field(match, 2), AppName = Field(match, 3), ProcId = Field(match, 4), MsgId = Field(match, 5) };
                parsed.Message = match.Groups[7].Value.TrimStart('\uFEFF');
                return parsed;
            }

            match = Rfc3164.Match(rest);
            if (match.Success)
            {
                parsed.Header = new SyslogHeader { Timestamp = match.Groups[1].Value, HostName = match.Groups[2].Value, AppName = match.Groups[3].Value, ProcId = match.Groups[4].Value };
                parsed.Message = match.Groups[5].Value;
                return parsed;
            }

            parsed.Message = rest;
            return parsed;
        }

        // RFC 5424 writes "-" for a field it leaves out.
        private static string Field(Match match, int group)
        {
            var value = match.Groups[group].Value;
            return value == "-" ? "" : value;
        }
    }
}
