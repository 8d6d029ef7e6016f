using System;

namespace RalteVex.Lantic;

/// <summary>Problem communicating with controller.</summary>
public class LantickException : Exception
{
    /// <summary>
    /// Host is carried separately from the message so callers can tell which controller failed
    /// without parsing text.
    /// </summary>
    public LantickException(string host, string message, Exception innerException = null)
        : base(message, innerException)
    {
        Host = host;
    }

    /// <summary>Host whose call failed.</summary>
    public string Host { get; }
}

/// <summary>Controller rejected username/password.</summary>
public sealed class LantickAuthenticationException : LantickException
{
    /// <summary>
    /// No inner exception: a rejected credential is a reply from the controller, not a transport
    /// failure.
    /// </summary>
    public LantickAuthenticationException(string host, string message) : base(host, message)
    {
    }
}

/// <summary>Controller unreachable or connection failed.</summary>
public sealed class LantickConnectionException : LantickException
{
    public LantickConnectionException(string host, string message, Exception innerException = null)
        : base(host, message, innerException)
    {
    }
}

/// <summary>Controller responded unexpectedly / malformed HTTP.</summary>
public sealed class LantickProtocolException : LantickException
{
    /// <summary>
    /// httpStatusCode stays null when the failure happened before any HTTP response arrived, such
    /// as on a parse error of a non-HTTP reply.
    /// </summary>
    public LantickProtocolException(string host, string message, int? httpStatusCode = null, Exception innerException = null)
        : base(host, message, innerException)
    {
        HttpStatusCode = httpStatusCode;
    }

    /// <summary>HTTP status code of response (if HTTP exchange occurred).</summary>
    public int? HttpStatusCode { get; }
}
