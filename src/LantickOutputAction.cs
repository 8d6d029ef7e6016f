namespace RalteVex.Lantic;

/// <summary>What to do with one output in a multi-output command.</summary>
public enum LantickOutputAction
{
    /// <summary>Switch the output on.</summary>
    On,

    /// <summary>Switch the output off.</summary>
    Off,
}
