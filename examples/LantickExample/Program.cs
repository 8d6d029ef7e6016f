// The README's example: logs in to a module, switches output 1 on and prints what it reads.
// Usage: LantickExample <host> <port> <password>
using Microsoft.Extensions.DependencyInjection;
using RalteVex.Lantic;

// Exit code 2 marks a usage error, and the run stops before any service or connection exists.
if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: LantickExample <host> <port> <password>");
    return 2;
}

using var services = new ServiceCollection().AddLantick().BuildServiceProvider();
// Declared after the provider, so this client is disposed first, while the provider is still
// alive.
using var client = services.GetRequiredService<ILantickClientFactory>().Create(new LantickConnectionOptions
{
    Host = args[0],
    Port = int.Parse(args[1]),
    Password = args[2],
});

var info = await client.LoginAsync();
Console.WriteLine($"Logged in to {info.Host}: {info.ProductName} \"{info.UserName}\", model {info.Model.Name}, " +
                  $"{info.Model.ShutterCount} shutter(s)");
Console.WriteLine("Status: " + info.Status);

var status = await client.TurnOnAsync(1);
Console.WriteLine("After turning output 1 on: " + status);

var names = await client.GetChannelNamesAsync();
// Names are numbered from 1 to match output numbering.
Console.WriteLine("Channel names: " + string.Join(", ", names.All.Select((name, i) => $"{i + 1}={name}")));

Console.WriteLine("Diagnostics:");
foreach (var entry in client.Diagnostics.GetEntries())
{
    Console.WriteLine($"  {entry.StartedAt:HH:mm:ss.fff} {entry.Operation} {entry.Request} -> " +
                      $"{entry.HttpStatus} in {entry.Duration.TotalMilliseconds:0} ms{(entry.Success ? "" : ": " + entry.Message)}");
}
return 0;
