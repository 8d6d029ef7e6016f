namespace RalteVex.Lantic;

/// <summary>Command for one shutter (a pair of UP and DOWN outputs).</summary>
public enum LantickShutterCommand
{
    /// <summary>UP output on, DOWN output off.</summary>
    Up,

    /// <summary>DOWN output on, UP output off.</summary>
    Down,

    /// <summary>Both outputs off.</summary>
    Stop,
}
