/*
 * Carries formatted log lines from MediatR to listeners. AppLogNotification holds one message and
 * its level. AppLogNotificationHandler stores each notification it handles in a list, then raises
 * NotificationReceived with event args that wrap the same notification and its level.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TortaNex.Logger
{
    public class AppLogNotification : INotification
    {
        public string Message { get; private set; }

        public LogLevel Level { get; private set; }

        public AppLogNotification(string message, LogLevel logLevel)
        {
            Message = message;
            Level = logLevel;
        }
    }

    public class AppLogNotificationHandler : INotificationHandler<AppLogNotification>
    {
        public event EventHandler<AppLogNotificationEventArgs>? NotificationReceived;

        /// <summary>
        /// Entries are only added here, in the order Handle runs, and never removed.
        /// </summary>
        public List<AppLogNotification> Notifications { get; private set; } = [];

        public Task Handle(AppLogNotification appLogNotification, CancellationToken cancellationToken)
        {
            Notifications.Add(appLogNotification);
            OnNotificationReceived(new AppLogNotificationEventArgs(appLogNotification, appLogNotification.Level));
            return Task.CompletedTask;
        }

        private void OnNotificationReceived(AppLogNotificationEventArgs args)
        {
            // With no subscriber nothing is called; subscribers run synchronously before Handle
            // returns its completed task.
            NotificationReceived?.Invoke(this, args);
        }
    }

    public class AppLogNotificationEventArgs : EventArgs
    {
        public AppLogNotification Notification { get; }
        public LogLevel LogLevel { get; }

        public AppLogNotificationEventArgs(AppLogNotification notification, LogLevel logLevel)
        {
            Notification = notification;
            LogLevel = logLevel;
        }
    }
}
