using Microsoft.Extensions.Logging;

namespace SysaTix.Delivery.Segmenting;

/// <summary>
/// Hands a logger on under another category type: every call goes to the wrapped logger.
/// </summary>
internal static class TypedLogger
{
    public static ILogger<T> For<T>(ILogger logger) => new Forwarding<T>(logger);

    private sealed class Forwarding<T>(ILogger inner) : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
