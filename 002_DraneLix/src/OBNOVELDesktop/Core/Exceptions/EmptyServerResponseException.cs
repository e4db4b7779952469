/*
 * Exception for an empty server response, with a fixed default message or a caller-supplied
 * message and optional cause.
 */
using System;

namespace OBNOVELDesktop.Core.Exceptions;

public class EmptyServerResponseException : Exception
{
    /// <summary>
    /// Lets callers throw without writing a message.
    /// </summary>
    public EmptyServerResponseException()
        : base("Server returned empty response")
    {
    }

    public EmptyServerResponseException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException.
    /// </summary>
    public EmptyServerResponseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
