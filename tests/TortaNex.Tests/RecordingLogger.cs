/*
 * Collects every log call as its level and formatted message, and lets a test poll until an entry
 * it expects shows up or a timeout passes. Log can run on other threads while a test is waiting,
 * so both methods lock the shared list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace TortaNex.Tests
{
    /// <summary>
    /// Keeps every entry logged to it, so a test can wait for the one it expects.
    /// </summary>
    internal class RecordingLogger<T> : ILogger<T>
    {
        /// <summary>
        /// Log and WaitFor both lock this list. Callers that read it directly should lock it too.
        /// </summary>
        public readonly List<(LogLevel Level, string Message)> Entries = new List<(LogLevel, string)>();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (Entries)
            {
                Entries.Add((logLevel, formatter(state, exception)));
            }
        }

        /// <summary>
        /// Rechecks the list every 20 ms and returns the earliest matching entry. If nothing
        /// matches within timeoutMs (5000 by default), it throws TimeoutException.
        /// </summary>
        public (LogLevel Level, string Message) WaitFor(Func<(LogLevel Level, string Message), bool> match, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                lock (Entries)
                {
                    var found = Entries.Where(match).ToList();
                    if (found.Count > 0)
                    {
                        return found[0];
                    }
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("No matching log entry");
        }
    }
}
