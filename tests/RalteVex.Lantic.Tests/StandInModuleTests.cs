/*
 * Drives the client's status, naming, login, health, switching, timed output, counter, shutter,
 * input simulation, diagnostics and dependency-injection paths against a module stub that listens
 * on a loopback port. xUnit creates a new instance for each test, so the constructor starts a
 * fresh stub and client and Dispose tears both down. Tests that need other settings change the
 * shared _options and then build their own client from it. Output state is mostly checked through
 * RawOn, whose character at position i is output i.
 */
using System.Net;
using System.Net.Sockets;
using LantickModule;
using Microsoft.Extensions.DependencyInjection;

namespace RalteVex.Lantic.Tests;

/// <summary>Each public operation of the client, against the stand-in module (PE-4-4) started for each test.</summary>
public sealed class StandInModuleTests : IDisposable
{
    /// <summary>
    /// Mutable and shared with _client, which is already built by the time any test changes
    /// Password, Model or DiagnosticLogCapacity, so those changes only affect clients built
    /// afterwards.
    /// </summary>
    private readonly LantickConnectionOptions _options;
    private readonly LantickModuleStub _module;
    private readonly LantickClient _client;

    public StandInModuleTests()
    {
        // The stub below listens on this same port, and the password matches the stub's, so login
        // and switching succeed.
        _options = new LantickConnectionOptions { Host = "127.0.0.1", Port = FreePort(), Password = "secret" };
        // The Status test expects input 1 inactive and input 2 active, which matches the "01"
        // Inputs string.
        _module = new LantickModuleStub(new LantickModuleOptions
        {
            Port = _options.Port, Password = "secret", Name = "Hall", ChannelNames = ["Light", "Gate"], Inputs = "01",
        });
        _client = new LantickClient(_options);
    }

    public void Dispose()
    {
        _client.Dispose();
        _module.Dispose();
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick an unused port, which is read back and released. The caller
        // then binds it, or, in the Health test, deliberately leaves it unbound to get an
        // unreachable endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ModelFromProductName()
    {
        // FromName is expected to produce the 3-output, 5-input model from "XY 3-5" despite the
        // prefix. FromProductName returns null for a product that is not known.
        Assert.Same(LantickModel.Pe44, LantickModel.FromProductName("PE-4-4"));
        Assert.Equal(new LantickModel("PE-3-5", 3, 5), LantickModel.FromName("XY 3-5"));
        Assert.Null(LantickModel.FromProductName("PE-16-4"));
        Assert.Contains(LantickModel.Pe016, LantickModel.Known);
        // On a model with four outputs, input 1 is expected at channel 5, after the outputs.
        Assert.Equal(5, LantickModel.Pe44.GetInputChannel(1));
        Assert.Equal((2, true), (LantickModel.Pe44.ShutterCount, LantickModel.Pe44.SupportsShutterPositioning));
        Assert.Equal((4, false), (LantickModel.Pe80.ShutterCount, LantickModel.Pe80.SupportsShutterPositioning));
    }

    [Fact]
    public async Task Status()
    {
        var status = await _client.GetStatusAsync();

        Assert.Equal(("PE-4-4", "Hall"), (status.ProductName, status.UserName));
        Assert.Equal(LantickModel.Pe44, _client.Model);
        // The client keeps the very instance it returned, not a copy.
        Assert.Same(status, _client.LastStatus);
        Assert.Equal((false, true), (status.IsInputActive(1), status.IsInputActive(2)));
        Assert.False(status.IsOutputOn(1));
    }

    [Fact]
    public async Task ChannelNames()
    {
        var names = await _client.GetChannelNamesAsync();
        // An unnamed channel yields an empty string rather than null, and UserName comes from the
        // stub's Name.
        Assert.Equal(("Light", "Gate", "", "Hall"), (names[1], names[2], names[16], names.UserName));
    }

    [Fact]
    public async Task Login()
    {
        var info = await _client.LoginAsync();

        Assert.True(_client.IsAuthenticated);
        Assert.Equal((LantickModel.Pe44, "Hall", "Light"), (info.Model, info.UserName, info.ChannelNames[1]));
    }

    [Fact]
    public async Task WrongOrMissingCredentialsAreRejected()
    {
        using var wrong = new LantickClient(new LantickConnectionOptions { Host = "127.0.0.1", Port = _options.Port, Password = "wrong" });
        await Assert.ThrowsAsync<LantickAuthenticationException>(() => wrong.LoginAsync());
        Assert.False(wrong.IsAuthenticated);
        // A rejected password still counts as reachable, so health separates the transport from
        // the credentials.
        var health = await wrong.CheckHealthAsync();
        Assert.Equal((true, false, false), (health.IsReachable, health.CredentialsValid, health.IsHealthy));

        using var missing = new LantickClient(new LantickConnectionOptions { Host = "127.0.0.1", Port = _options.Port });
        // Without a password, switching fails on authentication, whereas reads such as status
        // succeed even with a wrong one.
        await Assert.ThrowsAsync<LantickAuthenticationException>(() => missing.TurnOnAsync(1));
    }

    [Fact]
    public async Task Health()
    {
        var health = await _client.CheckHealthAsync();
        Assert.Equal((true, true, LantickModel.Pe44), (health.IsHealthy, health.CredentialsValid, health.Model));
        Assert.NotNull(health.ResponseTime);

        // Nothing listens on this fresh port, and zero retries make the failed check report at
        // once.
        using var unreachable = new LantickClient(new LantickConnectionOptions { Host = "127.0.0.1", Port = FreePort(), ReadRetryCount = 0 });
        health = await unreachable.CheckHealthAsync();
        Assert.False(health.IsReachable || health.IsHealthy);
        Assert.NotNull(health.Error);
    }

    [Fact]
    public async Task SwitchOneOutput()
    {
        await _client.TurnOnAsync(1);
        await _client.SetOutputAsync(2, true);
        await _client.ToggleAsync(3);
        await _client.TurnOffAsync(2);
        await _client.ToggleAsync(1);

        var status = await _client.GetStatusAsync();
        // Trace: output 1 is turned on and then toggled off, output 2 is set on and then turned
        // off, and output 3 is toggled on, giving "001" followed by zeros.
        Assert.Equal("0010000000000000", status.RawOn);
    }

    [Fact]
    public async Task TimedOutput()
    {
        Assert.True((await _client.TriggerAsync(1)).IsOutputOn(1));
        Assert.True((await _client.PulseAsync(2, TimeSpan.FromMilliseconds(200))).IsOutputOn(2));
        // The third argument delays the start. Output 3 is off now, on from about 300 ms to 900
        // ms, and off again at the 1300 ms check.
        Assert.False((await _client.PulseAsync(3, TimeSpan.FromMilliseconds(600), TimeSpan.FromMilliseconds(300))).IsOutputOn(3));
        await _client.BlinkAsync(4, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));

        await Task.Delay(400);
        var status = await _client.GetStatusAsync();
        // The 200 ms pulse on output 2 has ended by the 400 ms check.
        Assert.False(status.IsOutputOn(2));
        Assert.True(status.IsOutputOn(3));

        await Task.Delay(900);
        status = await _client.GetStatusAsync();
        Assert.Equal((false, false), (status.IsOutputOn(1), status.IsOutputOn(3)));
        // A 100 ms on and 100 ms off blink over roughly 1.3 s should count at least three cycles.
        Assert.True(status.GetOutput(4).Counter >= 3);
    }

    [Fact]
    public async Task SwitchSeveralOrAllOutputs()
    {
        await _client.TurnOnAsync(2);
        var status = await _client.SetOutputsAsync(new Dictionary<int, LantickOutputAction>
        {
            [1] = LantickOutputAction.On, [3] = LantickOutputAction.On, [4] = LantickOutputAction.Off,
        });
        // Output 2 stays on from the earlier call because only outputs 1, 3 and 4 are named in the
        // dictionary.
        Assert.Equal("1110000000000000", status.RawOn);

        status = await _client.SetAllOutputsAsync(false);
        Assert.Equal("0000000000000000", status.RawOn);
    }

    [Fact]
    public async Task Counters()
    {
        // The largest 32-bit counter value must round-trip unchanged.
        await _client.SetCounterAsync(1, uint.MaxValue);
        await _client.SetInputCounterAsync(2, 7);
        var status = await _client.GetStatusAsync();
        Assert.Equal((uint.MaxValue, 7UL), (status.GetChannelCounter(1), status.GetInput(2).Counter));

        status = await _client.ResetInputCounterAsync(2);
        // Channel 6 is input 2 on a model with four outputs, so this reads the counter that was
        // just reset.
        Assert.Equal(0UL, status.GetChannelCounter(6));
    }

    [Fact]
    public async Task Shutters()
    {
        // Shutter 1 uses outputs 1 and 2. Down drives output 2, Up drives output 1, and Stop turns
        // both off.
        Assert.Equal("0100000000000000", (await _client.ControlShutterAsync(1, LantickShutterCommand.Down)).RawOn);
        Assert.Equal("1000000000000000", (await _client.ControlShutterAsync(1, LantickShutterCommand.Up)).RawOn);
        Assert.Equal("0000000000000000", (await _client.ControlShutterAsync(1, LantickShutterCommand.Stop)).RawOn);

        // Shutter 2 uses outputs 3 and 4. Moving to 60 drives output 4 like Down, and moving back
        // to 20 drives output 3 like Up.
        Assert.Equal("0001000000000000", (await _client.SetShutterPositionAsync(2, 60)).RawOn);
        Assert.Equal("0010000000000000", (await _client.SetShutterPositionAsync(2, 20)).RawOn);
    }

    [Fact]
    public async Task InputSimulation()
    {
        Assert.True((await _client.SetInputSimulationAsync(true)).InputSimulationActive);
        Assert.False((await _client.SetInputSimulationAsync(false)).InputSimulationActive);
    }

    [Fact]
    public async Task DiagnosticsKeepTheNewestRequests()
    {
        // With capacity 2, only the last two of the three requests below remain. The wrong
        // password lets the two reads succeed while the switch fails with 401 and is still logged.
        _options.DiagnosticLogCapacity = 2;
        _options.Password = "wrong";
        using var client = new LantickClient(_options);

        await client.GetStatusAsync();
        await client.GetChannelNamesAsync();
        await Assert.ThrowsAsync<LantickAuthenticationException>(() => client.TurnOnAsync(1));

        var entries = client.Diagnostics.GetEntries();
        Assert.Equal(["GetChannelNames", "TurnOn(1)"], entries.Select(e => e.Operation));
        Assert.Equal(("/names.xml", 200, true), (entries[0].Request, entries[0].HttpStatus, entries[0].Success));
        Assert.Equal(("/stat.php?on=1", 401, false), (entries[1].Request, entries[1].HttpStatus, entries[1].Success));
    }

    [Fact]
    public async Task ClientFromDependencyInjection()
    {
        using var services = new ServiceCollection().AddLantick().BuildServiceProvider();
        // The factory builds a working client from the same options as a direct construction
        // would.
        using var client = services.GetRequiredService<ILantickClientFactory>().Create(_options);

        Assert.True((await client.TurnOnAsync(1)).IsOutputOn(1));
    }

    [Fact]
    public async Task NumbersOutsideTheModelAreRefusedBeforeSending()
    {
        // Presetting the model lets the client range-check numbers without first fetching status,
        // and the empty diagnostics at the end show that nothing was sent.
        _options.Model = LantickModel.Pe44;
        using var client = new LantickClient(_options);

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.TurnOnAsync(5));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SetCounterAsync(9, 0));
        // One past the largest 32-bit value is refused as a counter.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SetCounterAsync(1, uint.MaxValue + 1UL));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.ControlShutterAsync(3, LantickShutterCommand.Up));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SetInputCounterAsync(5, 0));
        using var withoutInputs = new LantickClient(new LantickConnectionOptions { Host = "127.0.0.1", Port = _options.Port, Model = LantickModel.Pe80 });
        // This model has shutters without positioning, so the call is refused as unsupported
        // rather than as out of range.
        await Assert.ThrowsAsync<NotSupportedException>(() => withoutInputs.SetShutterPositionAsync(1, 50));
        Assert.Empty(client.Diagnostics.GetEntries());
        Assert.Empty(withoutInputs.Diagnostics.GetEntries());
    }
}
