/*
 * Captures an exception's details as init-only text fields and renders them as an indented,
 * multi-line log block. FromException is the usual way to build one, and ToString is the output
 * form.
 */
namespace DraneLix.DTO;

public sealed class ErrorReport
{
    public string Title { get; init; } = "Необработанное исключение";
    
    public string Message { get; init; } = string.Empty;
    
    public string StackTrace { get; init; } = string.Empty;
    
    public DateTime Timestamp { get; init; } = DateTime.Now;
    
    public string ExceptionType { get; init; } = string.Empty;
    
    public string? Context { get; init; }

    /// <summary>
    /// Title takes the short message, while Message takes ex.ToString(), which also carries the
    /// type, inner exceptions and trace. A null StackTrace, as on an exception that was never
    /// thrown, becomes empty.
    /// </summary>
    public static ErrorReport FromException(Exception ex, string? context = null)
    {
        return new ErrorReport
        {
            Title = ex.Message,
            Message = ex.ToString(),
            StackTrace = ex.StackTrace ?? string.Empty,
            Context = context,
            ExceptionType = ex.GetType().FullName ?? nameof(Exception),
            Timestamp = DateTime.Now
        };
    }

    /// <summary>
    /// Uses CRLF line breaks and a 12-space indent, and prints a null Context as a dash.
    /// </summary>
    public override string ToString()
    {
        return $"[{Timestamp:yyyy-MM-dd HH:mm:ss}]\r\n" +
               $"            Type: {ExceptionType}\r\n" +
               $"            Context: {Context ?? "-"}\r\n" +
               $"            Title: {Title}\r\n" +
               "\r\n" +
               "            Message/ToString():\r\n" +
               $"            {Message}\r\n" +
               "\r\n" +
               "            StackTrace:\r\n" +
               $"            {StackTrace}\r\n" +
               "            ";
    }
}
