using Microsoft.Extensions.Logging;

namespace VelopackInstaller;

/// <summary>
/// Keeps everything logged as text. <see cref="ToString"/> gives the whole text so far, and
/// <see cref="LogUpdated"/> hands it on after each entry, from whichever thread logged it.
/// </summary>
internal sealed class TextLogger : ILogger
{
    private readonly object _lock = new();
    private readonly System.Text.StringBuilder _text = new();

    public event EventHandler<LogUpdatedEventArgs>? LogUpdated;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        string text;
        lock (_lock)
        {
            _text.AppendLine($"{DateTime.Now:HH:mm:ss} {logLevel}: {formatter(state, exception)}");
            if (exception is not null)
                _text.AppendLine(exception.ToString());
            text = _text.ToString();
        }

        LogUpdated?.Invoke(this, new LogUpdatedEventArgs(text));
    }

    public override string ToString()
    {
        lock (_lock)
            return _text.ToString();
    }
}

internal sealed class LogUpdatedEventArgs(string text) : EventArgs
{
    /// <summary>The whole text logged so far.</summary>
    public string Text { get; } = text;
}
