namespace RalteVex.Lantic;

/// <summary>Creates LanTick clients; registered by <see cref="LantickServiceCollectionExtensions.AddLantick"/>.</summary>
public interface ILantickClientFactory
{
    /// <summary>Creates a client for the module the options describe.</summary>
    ILantickClient Create(LantickConnectionOptions options);
}
