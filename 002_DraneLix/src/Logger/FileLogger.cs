/*
 * Turns each log call into one text line and hands it to a write action supplied by its creator;
 * this class filters by level but does not write anything itself.
 */
using Microsoft.Extensions.Logging;
using System;

namespace DraneLix.Logger
{
    /// <summary>
    /// The logger RotatingFileLoggerProvider creates per category. Each entry is formatted as one
    /// line and handed to the provider's write action.
    /// </summary>
    public sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly Action<string> _write;
        private readonly LogLevel _minLevel;

        public FileLogger(string category, Action<string> write, LogLevel minLevel)
        {
            _category = category;
            _write = write;
            _minLevel = minLevel;
        }

        /// <summary>
        /// Scopes are not supported: null means there is nothing to dispose, and no scope data
        /// reaches the line.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _minLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {_category}: {formatter(state, exception)}";
            // The exception, if any, follows on its own lines, so one entry can span several lines
            // of output.
            if (exception != null)
                line += Environment.NewLine + exception;

            _write(line);
        }
    }
}
