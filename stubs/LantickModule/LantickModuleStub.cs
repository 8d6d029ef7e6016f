// Stand-in for a LanTick relay/input module, a device these machines lack. It serves the module's
// HTTP interface (shared/PROTOCOL.md) on 127.0.0.1 and computes every answer from state it holds
// in memory. It is not the device's firmware.
using System.Collections.Specialized;
using System.Net;
using System.Security;
using System.Text;
using RalteVex.Lantic;

namespace LantickModule;

/// <summary>Start-up settings of the stand-in module.</summary>
public sealed class LantickModuleOptions
{
    /// <summary>Port it listens on, on 127.0.0.1.</summary>
    public int Port { get; set; } = 8080;

    /// <summary>Product name, e.g. "PE-4-4".</summary>
    public string Model { get; set; } = "PE-4-4";

    /// <summary>User name that /stat.php accepts.</summary>
    public string Username { get; set; } = "admin";

    /// <summary>Password that /stat.php accepts.</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>Module name.</summary>
    public string Name { get; set; } = "LanTick";

    /// <summary>Names of channels 1..16; missing ones are empty.</summary>
    public string[] ChannelNames { get; set; } = [];

    /// <summary>Initial input states, one '0' or '1' per input from input 1.</summary>
    public string Inputs { get; set; } = string.Empty;
}

/// <summary>Stand-in module: listens from construction until disposed.</summary>
public sealed class LantickModuleStub : IDisposable
{
    private const int TriggerUnits = 10; // the trigger impulse lasts 1 s

    private readonly LantickModuleOptions _options;
    private readonly LantickModel _model;
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    // Indexed by channel minus one: outputs first, then inputs.
    private readonly bool[] _channels = new bool[LantickModel.MaxChannels];
    private readonly ulong[] _counters = new ulong[LantickModel.MaxChannels];
    // Raised by every command for an output, so its pending timed switches lapse.
    private readonly int[] _generations = new int[LantickModel.MaxChannels];
    private readonly int[] _positions;
    private bool _simulation;

    /// <summary>Starts listening on 127.0.0.1 at the options' port.</summary>
    public LantickModuleStub(LantickModuleOptions options)
    {
        _options = options;
        _model = LantickModel.FromProductName(options.Model) ?? throw new ArgumentException("Unknown model " + options.Model);
        _positions = new int[_model.ShutterCount];
        for (var input = 1; input <= Math.Min(options.Inputs.Length, _model.InputCount); input++)
        {
            _channels[_model.GetInputChannel(input) - 1] = options.Inputs[input - 1] == '1';
        }
        _listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>Stops listening and ends pending timed switches.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            for (var i = 0; i < _generations.Length; i++)
            {
                _generations[i]++;
            }
        }
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        lock (_lock)
        {
            switch (request.Url!.AbsolutePath)
            {
                case "/status.xml":
                    return (200, StatusXml());
                case "/names.xml":
                    return (200, NamesXml());
                case "/stat.php":
                    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_options.Username + ":" + _options.Password));
                    if (request.Headers["Authorization"] != expected)
                    {
                        return (401, string.Empty);
                    }
                    return Execute(request.QueryString) ? (200, StatusXml()) : (400, string.Empty);
                default:
                    return (404, string.Empty);
            }
        }
    }

    /// <summary>Carries out one command; false for an unknown command or a number outside the model.</summary>
    private bool Execute(NameValueCollection query)
    {
        int Number(string key) => int.TryParse(query[key], out var number) ? number : -1;

        switch (query.AllKeys.FirstOrDefault())
        {
            case null:
                return true;
            case "on":
                return Switch(Number("on"), true);
            case "off":
                return Switch(Number("off"), false);
            case "inv":
                var output = Number("inv");
                return IsOutput(output) && Switch(output, !_channels[output - 1]);
            case "trg":
                return Timed(Number("trg"), 0, TriggerUnits, 0);
            case "imp":
                return Timed(Number("imp"), Number("d"), Number("t"), 0);
            case "bl":
                return Number("t") > 0 && Number("p") > 0 && Timed(Number("bl"), 0, Number("t"), Number("p"));
            case "set":
                return SetPattern(query["set"] ?? string.Empty);
            case "cnt":
                var channel = Number("cnt");
                if (channel < 1 || channel > _model.ChannelCount || !ulong.TryParse(query["val"], out var value) || value > uint.MaxValue)
                {
                    return false;
                }
                _counters[channel - 1] = value;
                return true;
            case "sh":
                return Shutter(Number("sh"), query["cmd"], query["pos"]);
            case "sim" when query["sim"] is "0" or "1":
                _simulation = query["sim"] == "1";
                return true;
            default:
                return false;
        }
    }

    private bool IsOutput(int output) => output >= 1 && output <= _model.OutputCount;

    /// <summary>Switches an output as a command for it, ending its timed switches.</summary>
    private bool Switch(int output, bool on)
    {
        if (!IsOutput(output))
        {
            return false;
        }
        _generations[output - 1]++;
        SetChannel(output, on);
        return true;
    }

    /// <summary>Each change of a channel's state adds 1 to its counter.</summary>
    private void SetChannel(int channel, bool on)
    {
        if (_channels[channel - 1] != on)
        {
            _channels[channel - 1] = on;
            _counters[channel - 1]++;
        }
    }

    /// <summary>After delay: on for onTime, then off; with an offTime (blink), off for it and again. Times in 100 ms units.</summary>
    private bool Timed(int output, int delay, int onTime, int offTime)
    {
        if (!IsOutput(output) || delay < 0 || onTime < 0)
        {
            return false;
        }
        var generation = ++_generations[output - 1];
        if (delay == 0)
        {
            SetChannel(output, true);
        }
        _ = Task.Run(async () =>
        {
            if (delay > 0 && !await SwitchLaterAsync(output, generation, delay, true))
            {
                return;
            }
            while (await SwitchLaterAsync(output, generation, onTime, false) && offTime > 0
                   && await SwitchLaterAsync(output, generation, offTime, true))
            {
            }
        });
        return true;
    }

    /// <summary>Waits, then switches the output unless a newer command for it has come.</summary>
    private async Task<bool> SwitchLaterAsync(int output, int generation, int units, bool on)
    {
        await Task.Delay(units * 100);
        lock (_lock)
        {
            if (_generations[output - 1] != generation)
            {
                return false;
            }
            SetChannel(output, on);
            return true;
        }
    }

    /// <summary>One character per output from output 1: '1' on, '0' off, 'x' as it is.</summary>
    private bool SetPattern(string pattern)
    {
        for (var i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] is not ('0' or '1' or 'x') || (i >= _model.OutputCount && pattern[i] != 'x'))
            {
                return false;
            }
        }
        for (var i = 0; i < Math.Min(pattern.Length, _model.OutputCount); i++)
        {
            if (pattern[i] != 'x')
            {
                Switch(i + 1, pattern[i] == '1');
            }
        }
        return true;
    }

    /// <summary>Shutter S drives output 2S-1 (UP) and 2S (DOWN).</summary>
    private bool Shutter(int shutter, string? command, string? position)
    {
        if (shutter < 1 || shutter > _model.ShutterCount)
        {
            return false;
        }
        bool up, down;
        if (position is not null)
        {
            if (!int.TryParse(position, out var percent) || percent is < 0 or > 100)
            {
                return false;
            }
            (up, down) = (percent < _positions[shutter - 1], percent > _positions[shutter - 1]);
            _positions[shutter - 1] = percent;
        }
        else if (command is "up" or "down" or "stop")
        {
            (up, down) = (command == "up", command == "down");
        }
        else
        {
            return false;
        }
        Switch(2 * shutter - 1, up);
        Switch(2 * shutter, down);
        return true;
    }

    private string StatusXml()
    {
        string Bits(int first, int count) => new(Enumerable.Range(1, LantickModel.MaxChannels)
            .Select(c => c >= first && c < first + count && _channels[c - 1] ? '1' : '0').ToArray());

        var outputs = Bits(1, _model.OutputCount);
        return $"""
            <?xml version="1.0" encoding="utf-8"?>
            <response>
              <prod_name>{_model.Name}</prod_name>
              <name>{SecurityElement.Escape(_options.Name)}</name>
              <out>{outputs}</out>
              <on>{outputs}</on>
              <in>{Bits(_model.OutputCount + 1, _model.InputCount)}</in>
              <cnt>{string.Join(',', _counters)}</cnt>
              <sim>{(_simulation ? 1 : 0)}</sim>
            </response>
            """;
    }

    private string NamesXml()
    {
        var names = Enumerable.Range(1, LantickModel.MaxChannels)
            .Select(c => $"  <ch{c}>{SecurityElement.Escape(_options.ChannelNames.ElementAtOrDefault(c - 1) ?? string.Empty)}</ch{c}>");
        return $"<response>\n  <prod_name>{_model.Name}</prod_name>\n  <name>{SecurityElement.Escape(_options.Name)}</name>\n{string.Join('\n', names)}\n</response>\n";
    }
}
