/*
 * Sends one syslog datagram over UDP to a SyslogServer listening on a configured port. It then
 * checks that the recording logger received the text at the level matching the datagram's
 * severity.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TortaNex.Server;
using Xunit;

namespace TortaNex.Tests
{
    public class SyslogServerTests
    {
        [Fact]
        public void A_device_datagram_is_logged_at_the_level_of_its_severity()
        {
            // Logging:ServerPort sets the port the server listens on, and the datagram is sent to
            // the same port, 20599.
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["Logging:ServerPort"] = "20599" })
                .Build();
            var logger = new RecordingLogger<SyslogServer>();

            using (new SyslogServer(logger, config))
            using (var udp = new UdpClient())
            {
                // Facility 4 (auth), severity 3 (error): PRI 35.
                var datagram = Encoding.UTF8.GetBytes("<35>Oct 11 22:14:15 dsp2 tracks[42]: emitter 7 blocked");
                udp.Send(datagram, datagram.Length, "127.0.0.1", 20599);

                var entry = logger.WaitFor(e => e.Message.Contains("emitter 7 blocked"));
                Assert.Equal(LogLevel.Error, entry.Level);
                // The host name from the datagram's header is kept in the logged message.
                Assert.Contains("dsp2", entry.Message);
            }
        }
    }
}
