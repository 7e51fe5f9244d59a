/*
 * Syslog server contract that can be started, stopped and disposed.
 */
using System;

namespace TortaNex.Server
{
    public interface ISyslogServer : IDisposable
    {
        void Start();
        void Stop();
    }
}
