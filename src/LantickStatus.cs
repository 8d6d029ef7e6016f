using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteVex.Lantic;

/// <summary>Snapshot of entire module state read from `/status.xml`.</summary>
public sealed class LantickStatus
{
    /// <summary>
    /// Arrays are indexed by combined channel minus one: outputs occupy the first OutputCount
    /// slots, inputs follow.
    /// </summary>
    private readonly bool[] _on;
    private readonly bool[] _out;
    private readonly bool[] _in;
    private readonly ulong[] _counters;

    /// <summary>
    /// The arrays are stored without copying or length checks; on and out must hold at least
    /// OutputCount entries, and in and counters at least ChannelCount.
    /// </summary>
    internal LantickStatus(
        string productName,
        string userName,
        LantickModel model,
        bool isModelDetected,
        string rawOut,
        string rawOn,
        string rawIn,
        bool[] on,
        bool[] @out,
        bool[] @in,
        ulong[] counters,
        bool inputSimulationActive,
        DateTimeOffset readAt)
    {
        ProductName = productName;
        UserName = userName;
        Model = model;
        IsModelDetected = isModelDetected;
        RawOut = rawOut;
        RawOn = rawOn;
        RawIn = rawIn;
        _on = on;
        _out = @out;
        _in = @in;
        _counters = counters;
        InputSimulationActive = inputSimulationActive;
        ReadAt = readAt;

        // Output states are built once at construction, so Outputs does not follow later changes
        // to the passed arrays.
        Outputs = Enumerable.Range(1, model.OutputCount)
            .Select(n => new LantickOutputState(n, _on[n - 1], _out[n - 1], _counters[n - 1]))
            .ToArray();

        Inputs = Enumerable.Range(1, model.InputCount)
            .Select(n =>
            {
                // Inputs read _in by combined channel, not by input number, so the in array is
                // expected to be laid out across all channels.
                var channel = model.GetInputChannel(n);
                return new LantickInputState(n, channel, _in[channel - 1], _counters[channel - 1]);
            })
            .ToArray();
    }

    /// <summary>Module product name (e.g. "PE-8-0").</summary>
    public string ProductName { get; }

    /// <summary>Module name configured in its web interface.</summary>
    public string UserName { get; }

    /// <summary>Detected module model.</summary>
    public LantickModel Model { get; }

    /// <summary>Model was identified by product name.</summary>
    public bool IsModelDetected { get; }

    /// <summary>States of all outputs.</summary>
    public IReadOnlyList<LantickOutputState> Outputs { get; }

    /// <summary>States of all inputs.</summary>
    public IReadOnlyList<LantickInputState> Inputs { get; }

    /// <summary>Raw `out` value as returned by the controller.</summary>
    public string RawOut { get; }

    /// <summary>Raw `on` value as returned by the controller.</summary>
    public string RawOn { get; }

    /// <summary>Raw `in` value as returned by the controller.</summary>
    public string RawIn { get; }

    /// <summary>Input simulation is active.</summary>
    public bool InputSimulationActive { get; }

    /// <summary>Time when status was read (local time of library).</summary>
    public DateTimeOffset ReadAt { get; }

    /// <summary>State of output number (1..<see cref="LantickModel.OutputCount"/>).</summary>
    public bool IsOutputOn(int output) => GetOutput(output).IsOn;

    /// <summary>State of input number (1..<see cref="LantickModel.InputCount"/>).</summary>
    public bool IsInputActive(int input) => GetInput(input).IsActive;

    /// <summary>Output at index (1..<see cref="LantickModel.OutputCount"/>).</summary>
    public LantickOutputState GetOutput(int output)
    {
        if (output < 1 || output > Outputs.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(output), output, $"{Model.Name} has outputs 1..{Outputs.Count}.");
        }

        return Outputs[output - 1];
    }

    /// <summary>Input at index (1..<see cref="LantickModel.InputCount"/>).</summary>
    public LantickInputState GetInput(int input)
    {
        if (input < 1 || input > Inputs.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(input), input, $"{Model.Name} has inputs 1..{Inputs.Count}.");
        }

        return Inputs[input - 1];
    }

    /// <summary>Change counter for channel by combined number &quot;Kombinace_idx&quot;.</summary>
    public ulong GetChannelCounter(int channel)
    {
        // The range is MaxChannels rather than ChannelCount, so channels beyond this model's
        // layout still return whatever the counters array holds there, and a shorter array throws
        // IndexOutOfRangeException.
        if (channel < 1 || channel > LantickModel.MaxChannels)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, $"Channel must be in range 1..{LantickModel.MaxChannels}.");
        }

        return _counters[channel - 1];
    }

    /// <summary>
    /// Produces for example "PE-2-2 OUT[1:1 2:0] IN[1:0 2:0]"; empty sections are omitted.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string> { Model.Name };
        if (Outputs.Count > 0) parts.Add("OUT[" + string.Join(' ', Outputs.Select(o => $"{o.Number}:{(o.IsOn ? 1 : 0)}")) + "]");
        if (Inputs.Count > 0) parts.Add("IN[" + string.Join(' ', Inputs.Select(i => $"{i.Number}:{(i.IsActive ? 1 : 0)}")) + "]");
        return string.Join(' ', parts);
    }
}
