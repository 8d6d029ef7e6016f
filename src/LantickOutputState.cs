namespace RalteVex.Lantic;

/// <summary>State of one output (shutter/relay channel).</summary>
/// <param name="Number">Output index 1..<see cref="LantickModel.OutputCount"/>.</param>
/// <param name="IsOn">Output is on (`on` element of `/status.xml`). For shutters, the UP/DOWN coil connected to this output is active.</param>
/// <param name="IsCoilActive">Electrical state of output from `out` array. Normally equals <see cref="IsOn"/> (high-active management).</param>
/// <param name="Counter">Controller's change counter for this channel.</param>
public sealed record LantickOutputState(
    int Number,
    bool IsOn,
    bool IsCoilActive,
    ulong Counter);

/// <summary>State of one 230 V input (shutter button or extension input).</summary>
/// <param name="Number">Input index 1..<see cref="LantickModel.InputCount"/>.</param>
/// <param name="Channel">Combined channel number (key index): outputs first, then inputs.</param>
/// <param name="IsActive">Button is pressed (or closed).</param>
/// <param name="Counter">Controller's change counter for this input channel.</param>
public sealed record LantickInputState(
    int Number,
    int Channel,
    bool IsActive,
    ulong Counter);
