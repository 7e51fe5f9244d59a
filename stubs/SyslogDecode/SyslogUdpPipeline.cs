// Stand-in for the SyslogDecode package (not served by any registry here): listens for syslog
// datagrams on a UDP port and hands each one to its stream parser.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SyslogDecode.Parsing;

namespace SyslogDecode.Udp
{
    public class SyslogUdpPipeline : IDisposable
    {
        private readonly IPEndPoint _endPoint;
        private UdpClient _udpClient;
        private Thread _thread;

        public SyslogStreamParser StreamParser { get; } = new SyslogStreamParser();

        public SyslogUdpPipeline(IPAddress address, int port)
        {
            _endPoint = new IPEndPoint(address, port);
        }

        public void Start()
        {
            _udpClient = new UdpClient(_endPoint);
            var udpClient = _udpClient;
            _thread = new Thread(() => Receive(udpClient)) { IsBackground = true, Name = "SyslogUdpPipeline" };
            _thread.Start();
        }

        public void Stop()
        {
            _udpClient?.Close();
            _udpClient = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Receive(UdpClient udpClient)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] datagram;
                try
                {
                    datagram = udpClient.Receive(ref remote);
                }
                catch (Exception)
                {
                    // The socket was closed by Stop.
                    return;
                }

                try
                {
                    StreamParser.Process(Encoding.UTF8.GetString(datagram));
                }
                catch (Exception)
                {
                    // A subscriber's fault must not end the listener.
                }
            }
        }
    }
}
