using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalteVex.Lantic;

/// <summary>
/// LanTick module and extension model, represented as number of outputs
/// (shutters/relays) and number of 230 V inputs (shutter buttons).
/// Name agrees with firmware product name visible in web interface and in `dat.js`
/// (e.g. "PE-0-1", "PE-8-0", "PE-16-0").
/// </summary>
public sealed partial record LantickModel
{
    /// <summary>Maximum number of channels (outputs + inputs) per module.</summary>
    public const int MaxChannels = 16;

    /// <summary>PE-0-1 — input extension (DIN with Ethernet), only inputs.</summary>
    public static readonly LantickModel Pe01 = new("PE-0-1", 0, 1);

    /// <summary>PE-1-0 — relay module with one output, no sensors.</summary>
    public static readonly LantickModel Pe10 = new("PE-1-0", 1, 0);

    /// <summary>PE-1-1 — module with one output and one input (1 GEX / 1 SMX extension).</summary>
    public static readonly LantickModel Pe11 = new("PE-1-1", 1, 1);

    /// <summary>PE-2-2 — one shutter: two outputs + two inputs.</summary>
    public static readonly LantickModel Pe22 = new("PE-2-2", 2, 2);

    /// <summary>PE-0-4 — input extension with four inputs.</summary>
    public static readonly LantickModel Pe04 = new("PE-0-4", 0, 4);

    /// <summary>PE-4-4 — controller for two shutters (four outputs + four inputs).</summary>
    public static readonly LantickModel Pe44 = new("PE-4-4", 4, 4);

    /// <summary>PE-0-8 — input extension with eight inputs.</summary>
    public static readonly LantickModel Pe08 = new("PE-0-8", 0, 8);

    /// <summary>PE-8-0 — controller for four shutters (eight outputs, no sensors).</summary>
    public static readonly LantickModel Pe80 = new("PE-8-0", 8, 0);

    /// <summary>PE-0-16 — input extension with sixteen inputs.</summary>
    public static readonly LantickModel Pe016 = new("PE-0-16", 0, 16);

    /// <summary>PE-16-0 — controller for up to eight shutters (sixteen outputs, no sensors).</summary>
    public static readonly LantickModel Pe160 = new("PE-16-0", 16, 0);

    /// <summary>All models known to developers. Controller not in this list can still be used.</summary>
    public static IReadOnlyList<LantickModel> Known { get; } = new[] { Pe01, Pe10, Pe11, Pe22, Pe04, Pe44, Pe08, Pe80, Pe016, Pe160 };

    /// <summary>Creates model by number of outputs and inputs (no name lookup).</summary>
    /// <param name="name">Model name, usually from <see cref="FromProductName"/> or <see cref="FromName"/>.</param>
    /// <param name="outputCount">Number of outputs (shutter/relay channels), 0..16.</param>
    /// <param name="inputCount">Number of inputs (shutter buttons + extension), 0..16.</param>
    public LantickModel(string name, int outputCount, int inputCount)
    {
        // The sum rule is checked together with the signs, so 16 + 1 is rejected even though each
        // count alone is in range; the exception names outputCount whichever count caused it.
        if (outputCount < 0 || inputCount < 0 || outputCount + inputCount > MaxChannels)
        {
            throw new ArgumentOutOfRangeException(nameof(outputCount),
                $"A LanTick module has at most {MaxChannels} channels (got {outputCount} outputs + {inputCount} inputs).");
        }

        // Name is not validated or checked against the counts, so a caller-built model may carry
        // any label.
        Name = name;
        OutputCount = outputCount;
        InputCount = inputCount;
    }

    /// <summary>Module name — its product designation (e.g. "PE-0-1").</summary>
    public string Name { get; }

    /// <summary>Number of outputs. For PE- modules this is relay/shutter count; GPIO variants use it for transistors.</summary>
    public int OutputCount { get; }

    /// <summary>Number of 230 V inputs (shutter buttons plus inputs provided by DIN extensions).</summary>
    public int InputCount { get; }

    /// <summary>Module has outputs (relays for shutter motors).</summary>
    public bool HasOutputs => OutputCount > 0;

    /// <summary>Module has 230 V inputs (impulsive switches for shutters/lights).</summary>
    public bool HasInputs => InputCount > 0;

    /// <summary>
    /// Number of shutters: two outputs (UP + DOWN) per one shutter.
    /// </summary>
    public int ShutterCount => OutputCount >= 2 ? OutputCount / 2 : 0;

    /// <summary>
    /// Module can position shutters exactly: it has outputs and 230 V inputs.
    /// Otherwise only ON/OFF simulation is possible (<see cref="LantickClient.ControlShutterAsync"/>).
    /// </summary>
    public bool SupportsShutterPositioning => ShutterCount > 0 && HasInputs;

    /// <summary>Total number of channels (outputs + inputs).</summary>
    public int ChannelCount => OutputCount + InputCount;

    /// <summary>
    /// Key index ("Kombinace_idx") for input numbering: outputs first (1..<see cref="OutputCount"/>),
    /// then inputs (<see cref="OutputCount"/>+1..+<paramref name="input"/>).
    /// </summary>
    public int GetInputChannel(int input)
    {
        // Input numbers are 1-based; 0 or anything above InputCount throws rather than mapping
        // onto an output channel.
        if (input < 1 || input > InputCount)
        {
            throw new ArgumentOutOfRangeException(nameof(input), input, $"{Name} has inputs 1..{InputCount}.");
        }

        // Worked example: PE-4-4 input 1 gives channel 5 and input 4 gives channel 8; PE-0-8 input
        // 1 gives channel 1.
        return OutputCount + input;
    }

    /// <summary>Creates model from product suffix (e.g. "PE-8-0"). Unknown models have outputs then inputs counts.</summary>
    public static LantickModel FromProductName(string productName)
    {
        // Empty, blank or null names yield null rather than throwing, so callers must handle an
        // undetected model.
        if (string.IsNullOrWhiteSpace(productName))
            return null;

        // The pattern is anchored only at the end, so any prefix is accepted: "PE-8-0" and "XY
        // 8-0" both give 8 outputs and 0 inputs.
        var match = ProductNameRegex().Match(productName.Trim());
        if (!match.Success)
            return null;

        // int.Parse cannot fail here because each group matches one or two digits, at most 99.
        var outputs = int.Parse(match.Groups["out"].Value);
        var inputs = int.Parse(match.Groups["in"].Value);
        // Names that parse but exceed MaxChannels, such as "PE-16-4", give null instead of letting
        // the constructor throw.
        if (outputs + inputs > MaxChannels)
            return null;

        // Known instances are returned by count, not by name, so the Name of the result is always
        // the canonical "PE-o-i" form regardless of the input prefix.
        return Known.FirstOrDefault(m => m.OutputCount == outputs && m.InputCount == inputs)
               ?? new LantickModel($"PE-{outputs}-{inputs}", outputs, inputs);
    }

    /// <summary>Synonym of <see cref="FromProductName"/> — name is device product designation (e.g. "PE-0-1").</summary>
    public static LantickModel FromName(string name) => FromProductName(name);

    /// <summary>Model designation.</summary>
    public override string ToString() => Name;

    /// <summary>
    /// \d also matches non-ASCII Unicode digits; with only one or two of them int.Parse is the step
    /// that decides whether they convert.
    /// </summary>
    [GeneratedRegex(@"(?<out>\d{1,2})-(?<in>\d{1,2})$")]
    private static partial Regex ProductNameRegex();
}
