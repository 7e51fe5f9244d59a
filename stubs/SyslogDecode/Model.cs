// Stand-in for the SyslogDecode package (not served by any registry here): the parsed form of one
// syslog message, as TortaNex's SyslogServer reads it.
namespace SyslogDecode.Model
{
    public enum Severity
    {
        Emergency,
        Alert,
        Critical,
        Error,
        Warning,
        Notice,
        Informational,
        Debug
    }

    public enum Facility
    {
        Kernel,
        UserLevel,
        MailSystem,
        SystemDaemons,
        Authorization,
        Syslog,
        Printer,
        News,
        Uucp,
        Clock,
        SecurityAuth,
        Ftp,
        Ntp,
        LogAudit,
        LogAlert,
        ClockDaemon,
        Local0,
        Local1,
        Local2,
        Local3,
        Local4,
        Local5,
        Local6,
        Local7
    }

    /// <summary>
    /// The header fields after the priority; a field the sender left out stays empty.
    /// </summary>
    public class SyslogHeader
    {
        public string Timestamp { get; set; } = "";

        public string HostName { get; set; } = "";

        public string AppName { get; set; } = "";

        public string ProcId { get; set; } = "";

        public string MsgId { get; set; } = "";

        public override string ToString()
        {
            return string.Join(" ", new[] { Timestamp, HostName, AppName, ProcId, MsgId }).Trim();
        }
    }

    public class ParsedSyslogMessage
    {
        public Facility Facility { get; set; }

        public Severity Severity { get; set; }

        public SyslogHeader Header { get; set; } = new SyslogHeader();

        public string Message { get; set; } = "";

        public override string ToString()
        {
            return $"{Facility}.{Severity} {Header}".Trim();
        }
    }
}
