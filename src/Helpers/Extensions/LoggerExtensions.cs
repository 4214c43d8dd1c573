namespace Box.Applications.Synk.Helpers.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// Schreibt die Meldung mit dem angegebenen Level und den Stacktrace der Exception ins Debug-Log.
    /// </summary>
    public static void LogStacktraceToDebug(this ILogger logger, Exception exception, string message, LogLevel level)
    {
        logger.Log(level, "{message} ({exMessage})", message, exception.Message);
        logger.LogDebug("Stacktrace: {stacktrace}", exception.StackTrace);
    }
}
