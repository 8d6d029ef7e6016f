using System;

namespace RalteVex.Lantic;

/// <summary>Result of probing a controller.</summary>
public sealed record LantickHealthCheckResult
(
    string Host,
    bool IsReachable,
    bool? CredentialsValid,
    TimeSpan? ResponseTime,
    LantickModel Model,
    string Error,
    DateTimeOffset CheckedAt)
{
    /// <summary>
    /// Controller is reachable and credentials were accepted (or were not required).
    /// </summary>
    public bool IsHealthy => IsReachable && CredentialsValid != false;
}
