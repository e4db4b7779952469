/*
 * Bridges the DiscordRPC logger interface onto a Microsoft.Extensions.Logging ILogger, forwarding
 * each severity call with its message template and args to the matching Log method.
 */
using Microsoft.Extensions.Logging;
using DRLogger = DiscordRPC.Logging.ILogger;
using DRLogLevel = DiscordRPC.Logging.LogLevel;

namespace DraneLix.Services.Social;

public class DiscordLoggerAdapter(ILogger logger) : DRLogger {
    /// <summary>
    /// Defaults to Info; the methods below forward without checking it, so what gets written
    /// depends on the wrapped logger's own filters.
    /// </summary>
    public DRLogLevel Level { get; set; } = DRLogLevel.Info;

    public void Trace(string message, params object[] args) {
        logger.LogTrace(message, args);
    }

    public void Info(string message, params object[] args) {
        logger.LogInformation(message, args);
    }

    public void Warning(string message, params object[] args) {
        logger.LogWarning(message, args);
    }

    public void Error(string message, params object[] args) {
        logger.LogError(message, args);
    }
}
