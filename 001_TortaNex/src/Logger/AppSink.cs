/*
 * Serilog sink that turns each log event into text and publishes it through MediatR as an
 * AppLogNotification, so handlers inside the process receive formatted log lines. The constructor
 * builds the formatter once, and Emit formats each event into its own StringWriter before
 * publishing it.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using System;
using System.IO;

namespace TortaNex.Logger
{
    public class AppSink : ILogEventSink
    {
        private readonly IFormatProvider? _formatProvider;
        private readonly IMediator _mediator;
        //https://github.com/serilog/serilog/wiki/Formatting-Output
        private readonly ITextFormatter _textFormatter;
        public AppSink(IMediator mediator,
                                    string? outputTemplate = null,
                                    IFormatProvider? formatProvider = null)
        {
            _mediator = mediator;
            _formatProvider = formatProvider;
            // The formatter takes no null template, so a null one falls back to Serilog's usual
            // default layout.
            _textFormatter = new MessageTemplateTextFormatter(outputTemplate ?? "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", _formatProvider);
        }

        public void Emit(LogEvent logEvent)
        {
            StringWriter sw = new();
            _textFormatter.Format(logEvent, sw);
            // The cast works because Serilog's levels and LogLevel share numbers from 0
            // (Verbose/Trace) to 5 (Fatal/Critical). Publish returns a Task that is not awaited
            // here.
            _mediator.Publish(new AppLogNotification(sw.ToString(), (LogLevel)logEvent.Level));
        }
    }
}
