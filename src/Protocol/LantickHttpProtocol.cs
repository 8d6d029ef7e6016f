namespace RalteVex.Lantic.Protocol;

/// <summary>Path and query of each module command (see the module's HTTP interface).</summary>
internal static class LantickHttpProtocol
{
    private const string Command = "/stat.php?";

    public static string TurnOn(int output) => $"{Command}on={output}";

    public static string TurnOff(int output) => $"{Command}off={output}";

    public static string Toggle(int output) => $"{Command}inv={output}";

    public static string Trigger(int output) => $"{Command}trg={output}";

    public static string Pulse(int output, TimeSpan duration, TimeSpan delay)
        => $"{Command}imp={output}&t={ToUnits(duration)}&d={ToUnits(delay)}";

    public static string Blink(int output, TimeSpan onTime, TimeSpan offTime)
        => $"{Command}bl={output}&t={ToUnits(onTime)}&p={ToUnits(offTime)}";

    /// <summary>
    /// One character per output from output 1: '1' on, '0' off, 'x' for outputs without an action.
    /// </summary>
    public static string BuildSetPattern(int outputCount, IReadOnlyDictionary<int, LantickOutputAction> actions)
    {
        var pattern = new char[outputCount];
        for (var output = 1; output <= outputCount; output++)
        {
            pattern[output - 1] = !actions.TryGetValue(output, out var action) ? 'x'
                : action == LantickOutputAction.On ? '1' : '0';
        }
        return new string(pattern);
    }

    public static string SetOutputs(string pattern) => $"{Command}set={pattern}";

    public static string SetCounter(int channel, ulong value) => $"{Command}cnt={channel}&val={value}";

    public static string Shutter(int shutter, LantickShutterCommand command)
        => $"{Command}sh={shutter}&cmd={command.ToString().ToLowerInvariant()}";

    public static string ShutterPosition(int shutter, int percent) => $"{Command}sh={shutter}&pos={percent}";

    public static string InputSimulation(bool enabled) => $"{Command}sim={(enabled ? 1 : 0)}";

    /// <summary>Times go on the wire in whole 100 ms units, rounded to the nearest.</summary>
    private static long ToUnits(TimeSpan time) => (long)Math.Round(time.TotalMilliseconds / 100, MidpointRounding.AwayFromZero);
}
