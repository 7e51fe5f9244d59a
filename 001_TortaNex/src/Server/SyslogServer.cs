/*
 * Receives syslog datagrams over UDP and writes each parsed message to the .NET logger. The
 * constructor reads the port and starts listening at once. Start replaces any earlier pipeline,
 * Stop halts it, and Dispose stops and then releases it. Each parsed item reaches
 * OnSyslogItemProcessed, which maps its severity to a LogLevel.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using SyslogDecode.Udp;
using SyslogDecode.Model;
using SyslogDecode.Common;
using SyslogDecode.Parsing;
using SyslogDecode;

namespace TortaNex.Server
{
    internal class SyslogServer : ISyslogServer, IDisposable
    {
        private SyslogUdpPipeline _syslogPipeline;
        private readonly ILogger _logger;
        private readonly IConfiguration _config;
        private readonly int _port;

        public SyslogServer(ILogger<SyslogServer> logger, IConfiguration config)
        {
            _logger = logger;
            _config = config;
            // GetRequiredSection throws when the Logging section is missing; if only ServerPort is
            // missing, the port falls back to 20514.
            _port = _config.GetRequiredSection("Logging").GetValue("ServerPort", 20514);
            Start();
        }

        public void Dispose()
        {
            Stop();
            _syslogPipeline?.Dispose();
        }

        public void Start()
        {
            // The earlier pipeline is stopped and disposed first, so calling Start again does not
            // leave two listeners.
            _syslogPipeline?.Stop();
            _syslogPipeline?.Dispose();

            _syslogPipeline = new SyslogUdpPipeline(IPAddress.Any, _port);
            // The handler is attached before Start, so items parsed right after startup still
            // reach it.
            _syslogPipeline.StreamParser.ItemProcessed += OnSyslogItemProcessed;
            _syslogPipeline.Start();
        }

        public void Stop()
        {
            // Stop keeps the pipeline; Start disposes it on the next restart, and Dispose at the
            // end.
            _syslogPipeline?.Stop();
        }

        private void OnSyslogItemProcessed(object sender, ItemEventArgs<ParsedSyslogMessage> args)
        {
            var parsedMessage = args.Item;

            // Map the severity from syslog to the logging level of the .NET logging framework
            Dictionary<Severity, LogLevel> severityMapping = new Dictionary<Severity, LogLevel>
            {
                { Severity.Emergency, LogLevel.Critical },
                { Severity.Alert, LogLevel.Critical },
                { Severity.Critical, LogLevel.Critical },
                { Severity.Error, LogLevel.Error },
                { Severity.Warning, LogLevel.Warning },
                { Severity.Notice, LogLevel.Information },
                { Severity.Informational, LogLevel.Information },
                { Severity.Debug, LogLevel.Debug }
            };

            // Indexing throws KeyNotFoundException for any severity outside the eight mapped. The
            // facility number becomes the event ID and the header text becomes its name. The
            // formatter joins the message's ToString, its Message and the exception text (null
            // here), then trims the spaces.
            _logger.Log(logLevel: severityMapping[parsedMessage.Severity],
                        eventId: new EventId((int)parsedMessage.Facility, parsedMessage.Header.ToString()),
                        state: parsedMessage,
                        exception: null,
                        formatter: (msg, ex) => $"{msg?.ToString()} {msg?.Message} {ex?.Message}".Trim());
        }
    }
}
