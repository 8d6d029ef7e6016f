namespace RalteVex.Lantic.Diagnostics;

/// <summary>One request sent to a module, as the client recorded it.</summary>
/// <param name="StartedAt">When the request started (after waiting for the client's gate).</param>
/// <param name="Host">Module the request went to.</param>
/// <param name="Operation">Client operation, e.g. "TurnOn(1)".</param>
/// <param name="Request">Path and query sent.</param>
/// <param name="HttpStatus">HTTP status of the reply; null when none arrived.</param>
/// <param name="Duration">Time the request took.</param>
/// <param name="Success">The request succeeded.</param>
/// <param name="Message">Error message of a failed request.</param>
public sealed record LantickDiagnosticEntry(
    DateTimeOffset StartedAt,
    string Host,
    string Operation,
    string Request,
    int? HttpStatus,
    TimeSpan Duration,
    bool Success,
    string? Message);

/// <summary>Log of the latest requests of a client.</summary>
public interface ILantickDiagnosticLog
{
    /// <summary>Snapshot of the entries, oldest first.</summary>
    IReadOnlyList<LantickDiagnosticEntry> GetEntries();
}

/// <summary>Thread-safe log that keeps the newest <c>capacity</c> entries.</summary>
internal sealed class LantickDiagnosticLog : ILantickDiagnosticLog
{
    private readonly Queue<LantickDiagnosticEntry> _entries = new();
    private readonly int _capacity;

    public LantickDiagnosticLog(int capacity) => _capacity = capacity;

    /// <summary>Adds an entry, dropping the oldest beyond the capacity.</summary>
    public void Add(LantickDiagnosticEntry entry)
    {
        lock (_entries)
        {
            _entries.Enqueue(entry);
            while (_entries.Count > _capacity)
            {
                _entries.Dequeue();
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<LantickDiagnosticEntry> GetEntries()
    {
        lock (_entries)
        {
            return _entries.ToArray();
        }
    }
}
