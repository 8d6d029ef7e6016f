namespace RalteVex.Lantic;

/// <summary>Static identification of controller (no state reading).</summary>
public sealed class LantickDeviceInfo
{
    /// <summary>
    /// Stores the arguments as given without null checks; UserName below tolerates a null
    /// ChannelNames, but Model and ProductName read Status and need it non-null.
    /// </summary>
    public LantickDeviceInfo(string host, LantickStatus status, LantickChannelNames channelNames)
    {
        Host = host;
        Status = status;
        ChannelNames = channelNames;
    }

    /// <summary>Controller host/IP.</summary>
    public string Host { get; }

    /// <summary>Detected module model. Determines number of channels and shutters.</summary>
    public LantickModel Model => Status.Model;

    /// <summary>Firmware product name (e.g. "PE-8-0"), if detected.</summary>
    public string ProductName => Status.ProductName;

    /// <summary>Name of controller as configured in its web interface.</summary>
    public string UserName => string.IsNullOrEmpty(Status.UserName) ? ChannelNames?.UserName : Status.UserName;

    /// <summary>Snapshot of all channel states (out/on/in/counters).</summary>
    public LantickStatus Status { get; }

    /// <summary>Names of all channels (from web interface).</summary>
    public LantickChannelNames ChannelNames { get; }
}
