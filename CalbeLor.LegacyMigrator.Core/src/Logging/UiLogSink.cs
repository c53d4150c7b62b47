using CalbeLor.LegacyMigrator.Core.Abstractions;
using Serilog.Core;
using Serilog.Events;

namespace CalbeLor.LegacyMigrator.Core.Logging;

/// <summary>One rendered log event for the app's log page and activity feed.</summary>
public sealed record LogEntry(DateTimeOffset Timestamp, LogLevel Level, string Message);

/// <summary>Serilog sink that hands every event to the UI as a <see cref="LogEntry"/>.</summary>
public sealed class UiLogSink : ILogEventSink
{
    public event EventHandler<LogEntry>? Written;

    public void Emit(LogEvent logEvent)
    {
        string message = logEvent.RenderMessage();
        if (logEvent.Exception is not null) message += " " + logEvent.Exception.Message;
        Written?.Invoke(this, new LogEntry(logEvent.Timestamp, (LogLevel)logEvent.Level, message));
    }
}
