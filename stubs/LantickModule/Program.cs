// Starts the stand-in LanTick module (see LantickModuleStub.cs) until the process is stopped.
// Usage: LantickModule [--port 8080] [--model PE-4-4] [--user admin] [--password P] [--name N]
//        [--names "Light,Gate,..."] [--inputs 0100]
using LantickModule;

var options = new LantickModuleOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    switch (args[i])
    {
        case "--port": options.Port = int.Parse(value); break;
        case "--model": options.Model = value; break;
        case "--user": options.Username = value; break;
        case "--password": options.Password = value; break;
        case "--name": options.Name = value; break;
        case "--names": options.ChannelNames = value.Split(','); break;
        case "--inputs": options.Inputs = value; break;
        default:
            Console.Error.WriteLine("Unknown option " + args[i]);
            return 2;
    }
}

using var module = new LantickModuleStub(options);
Console.WriteLine($"Stand-in LanTick module {options.Model} listening on http://127.0.0.1:{options.Port}/");
await Task.Delay(Timeout.Infinite);
return 0;
