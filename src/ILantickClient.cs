using RalteVex.Lantic.Diagnostics;

namespace RalteVex.Lantic;

/// <summary>
/// Client of one LanTick module. Outputs, inputs, channels and shutters count from 1; numbers
/// outside the known model are refused before anything is sent.
/// </summary>
public interface ILantickClient : IDisposable
{
    /// <summary>Module address, with the port when it is not 80.</summary>
    string Host { get; }

    /// <summary>Configured model, replaced by the model a status document reports; null while unknown.</summary>
    LantickModel? Model { get; }

    /// <summary>Latest status read or returned by a command; null before the first.</summary>
    LantickStatus? LastStatus { get; }

    /// <summary>The last authenticated command succeeded; a 401 clears it.</summary>
    bool IsAuthenticated { get; }

    /// <summary>Log of the latest requests.</summary>
    ILantickDiagnosticLog Diagnostics { get; }

    /// <summary>
    /// Logs in with the configured credentials and reads the device info; channel names are null
    /// when they cannot be read.
    /// </summary>
    /// <exception cref="LantickAuthenticationException">Credentials are wrong or missing.</exception>
    Task<LantickDeviceInfo> LoginAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the status and, when asked and credentials are configured, verifies them. Failures
    /// are reported in the result, not thrown.
    /// </summary>
    Task<LantickHealthCheckResult> CheckHealthAsync(bool verifyCredentials = true, CancellationToken cancellationToken = default);

    /// <summary>Reads the status document (no credentials; retried on connection failures).</summary>
    Task<LantickStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads the names of the sixteen channels.</summary>
    Task<LantickChannelNames> GetChannelNamesAsync(CancellationToken cancellationToken = default);

    /// <summary>Switches an output on.</summary>
    Task<LantickStatus> TurnOnAsync(int output, CancellationToken cancellationToken = default);

    /// <summary>Switches an output off.</summary>
    Task<LantickStatus> TurnOffAsync(int output, CancellationToken cancellationToken = default);

    /// <summary>Switches an output on or off.</summary>
    Task<LantickStatus> SetOutputAsync(int output, bool on, CancellationToken cancellationToken = default);

    /// <summary>Inverts an output.</summary>
    Task<LantickStatus> ToggleAsync(int output, CancellationToken cancellationToken = default);

    /// <summary>Switches an output on for the module's own impulse time.</summary>
    Task<LantickStatus> TriggerAsync(int output, CancellationToken cancellationToken = default);

    /// <summary>After <paramref name="delay"/>, switches an output on for <paramref name="duration"/> (100 ms resolution).</summary>
    Task<LantickStatus> PulseAsync(int output, TimeSpan duration, TimeSpan delay = default, CancellationToken cancellationToken = default);

    /// <summary>Blinks an output until the next command for it (100 ms resolution).</summary>
    Task<LantickStatus> BlinkAsync(int output, TimeSpan onTime, TimeSpan offTime, CancellationToken cancellationToken = default);

    /// <summary>Switches several outputs in one request; outputs not named stay as they are.</summary>
    Task<LantickStatus> SetOutputsAsync(IReadOnlyDictionary<int, LantickOutputAction> actions, CancellationToken cancellationToken = default);

    /// <summary>Switches all outputs on or off.</summary>
    Task<LantickStatus> SetAllOutputsAsync(bool on, CancellationToken cancellationToken = default);

    /// <summary>Sets the counter of a combined channel (0..4294967295).</summary>
    Task<LantickStatus> SetCounterAsync(int channel, ulong value, CancellationToken cancellationToken = default);

    /// <summary>Sets the counter of an input; the model is read first when it is unknown.</summary>
    Task<LantickStatus> SetInputCounterAsync(int input, ulong value, CancellationToken cancellationToken = default);

    /// <summary>Sets the counter of an input to zero.</summary>
    Task<LantickStatus> ResetInputCounterAsync(int input, CancellationToken cancellationToken = default);

    /// <summary>Moves a shutter up or down, or stops it.</summary>
    Task<LantickStatus> ControlShutterAsync(int shutter, LantickShutterCommand command, CancellationToken cancellationToken = default);

    /// <summary>Moves a shutter to a position, 0 % fully up to 100 % fully down.</summary>
    Task<LantickStatus> SetShutterPositionAsync(int shutter, int percent, CancellationToken cancellationToken = default);

    /// <summary>Switches input simulation on or off.</summary>
    Task<LantickStatus> SetInputSimulationAsync(bool enabled, CancellationToken cancellationToken = default);
}
