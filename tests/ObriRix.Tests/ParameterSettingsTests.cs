using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Entities;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 21-24: the 1 ml parameter settings of the selected pipette, written and read back.
/// </summary>
public class ParameterSettingsTests
{
    private readonly DeviceItemViewModel _settings;

    /// <summary>
    /// xUnit builds a new instance for each test, but Program.Load1ml only loads while the main
    /// service has no pipette services, so the load runs once.
    /// </summary>
    public ParameterSettingsTests()
    {
        Program.Load1ml();
        _settings = new ViewModelLocator().DeviceItemVM;
    }

    [Fact]
    public async Task PlatformWriteAndRead()
    {
        // The platform line is written with a code and three values and read back with only the
        // code.
        _settings.PlatformConfig = new PlatformConfig { Code = 3, Te = 120, Tm = 450, Tr = 2700 };
        await _settings.SetParameterCommand.ExecuteAsync("GO");

        // Only the code is kept, so a read that failed would leave Te, Tm and Tr at their defaults
        // and the assertion would fail.
        _settings.PlatformConfig = new PlatformConfig { Code = 3 };
        await _settings.ReadParameterCommand.ExecuteAsync("GO");

        var platform = _settings.PlatformConfig;
        Assert.Equal((120, 450, 2700), (platform.Te, platform.Tm, platform.Tr));
    }

    [Fact]
    public async Task FluidTankWriteAndRead()
    {
        // All nine tank fields get distinct values, so a field read into the wrong property shows
        // up in the tuple comparison.
        _settings.FluidTankConfig = new FluidTankConfig { Code = 4, cb = 12, bg = 345, gx = 6789, ce = 10, ie = 20, yq = 30, yr = 40, ch = 50, ci = 60 };
        await _settings.SetParameterCommand.ExecuteAsync("GE");

        _settings.FluidTankConfig = new FluidTankConfig { Code = 4 };
        await _settings.ReadParameterCommand.ExecuteAsync("GE");

        var tank = _settings.FluidTankConfig;
        Assert.Equal((12, 345, 6789, 10, 20, 30, 40, 50, 60), (tank.cb, tank.bg, tank.gx, tank.ce, tank.ie, tank.yq, tank.yr, tank.ch, tank.ci));
    }

    [Fact]
    public async Task LiquidClassNeedsReadBeforeWriteThenRoundTrips()
    {
        // With no curve volume, the liquid write must stop with a single Error alert.
        _settings.CurveVolume = null; // as the view opens: nothing read yet
        var alerts = await Program.Alerts(() => _settings.SetParameterCommand.ExecuteAsync("LQ"));
        Assert.Equal(AlertMessageLevel.Error, Assert.Single(alerts).Level);

        // The liquid class and its aspirate curve as a pipette holds them, written line by line.
        var pipette = _settings.SelectedPipette;
        var liquid = new LiquidConfig { Code = 5, Filtered = 1, SuckSpeed = 2500, DrainageSpeed = 3000, FlowRateTransportVolume = 120 };
        // The liquid line and its curve line are sent directly, bypassing the view model, so the
        // read below has stored data to return.
        await pipette.QueryCommandAsync(liquid.GetCommandLine());
        // The numbers in this line come back as the Volume items' volumes and values asserted
        // below.
        await pipette.QueryCommandAsync("GGgg05ck00100 01010 00500 05020 01000 10030 02000 20040 03000 30050 05000 50060 07500 75070 10000 99080");

        _settings.LiquidConfig = new LiquidConfig { Code = 5 };
        // Only the last alert is checked, because the read may send others before its success
        // text.
        alerts = await Program.Alerts(() => _settings.ReadParameterCommand.ExecuteAsync("LQ"));
        Assert.Equal("读取液体参数，成功", alerts.Last().Content);
        Assert.Equal((1, 2500, 3000, 120), (_settings.LiquidConfig.Filtered, _settings.LiquidConfig.SuckSpeed,
            _settings.LiquidConfig.DrainageSpeed, _settings.LiquidConfig.FlowRateTransportVolume));
        Assert.Equal(TipVolume.Vol_1000μL, _settings.CurveVolume);
        Assert.Equal(new[] { 100, 500, 1000, 2000, 3000, 5000, 7500, 10000 },
            _settings.SuckCalibrationCurveItemList.Where(x => x.CurveType == CurveType.Volume).Select(x => x.Volume));

        // One speed and the Clot item's value are changed before writing, so the second read
        // proves both parts were written.
        _settings.LiquidConfig.SuckSpeed = 1800;
        _settings.SuckCalibrationCurveItemList.First(x => x.CurveType == CurveType.Clot).Value = 321;
        await _settings.SetParameterCommand.ExecuteAsync("LQ");

        _settings.LiquidConfig = new LiquidConfig { Code = 5 };
        await _settings.ReadParameterCommand.ExecuteAsync("LQ");
        Assert.Equal(1800, _settings.LiquidConfig.SuckSpeed);
        Assert.Equal(321, _settings.SuckCalibrationCurveItemList.First(x => x.CurveType == CurveType.Clot).Value);
        // Dispense mode 0 writes the aspirate curve as the dispense curve.
        Assert.Equal(new[] { 1010, 5020, 10030, 20040, 30050, 50060, 75070, 99080 },
            _settings.DrainageCalibrationCurveItemList.Where(x => x.CurveType == CurveType.Volume).Select(x => x.Value));
    }

    [Fact]
    public async Task ShortThresholdRepliesAreSkipped()
    {
        // This test writes code 6 with its own liquid line and two short threshold lines.
        var pipette = _settings.SelectedPipette;
        await pipette.QueryCommandAsync(new LiquidConfig { Code = 6, Filtered = 1, SuckSpeed = 2500, DrainageSpeed = 3000, FlowRateTransportVolume = 120 }.GetCommandLine());
        // These lines are shorter than full replies. The read must skip them and still end with
        // the success alert.
        await pipette.QueryCommandAsync("GQgv06vv0100 0200");
        await pipette.QueryCommandAsync("GVgp06ww0100");

        _settings.LiquidConfig = new LiquidConfig { Code = 6 };
        var alerts = await Program.Alerts(() => _settings.ReadParameterCommand.ExecuteAsync("LQ"));
        Assert.Equal("读取液体参数，成功", alerts.Last().Content);
    }

    [Fact]
    public async Task UnsetLiquidIsReported()
    {
        // Code 9 is never written, so the read reports it with one Notice alert that names the
        // code in two digits.
        _settings.LiquidConfig = new LiquidConfig { Code = 9 };
        var alerts = await Program.Alerts(() => _settings.ReadParameterCommand.ExecuteAsync("LQ"));
        var alert = Assert.Single(alerts);
        Assert.Equal(AlertMessageLevel.Notice, alert.Level);
        Assert.Contains("09", alert.Content);
    }

    [Fact]
    public async Task CustomCommandLineGoesToSelectedPipette()
    {
        // The command only sends a PromptMessage. The test catches it on a private recipient and
        // unregisters at once, so no handler outlives the test.
        var recipient = new object();
        PromptMessage prompt = null;
        WeakReferenceMessenger.Default.Register<PromptMessage>(recipient, (_, message) => prompt = message);
        await _settings.CustomParameterCommand.ExecuteAsync("CommandLine");
        WeakReferenceMessenger.Default.UnregisterAll(recipient);

        // Calling ClosedAction with true stands for the user confirming this command line.
        await prompt.ClosedAction(true, "GOgo07te0011tm0022tr0033");

        // Reading code 7 back as 11, 22 and 33 shows the custom line reached the selected pipette.
        _settings.PlatformConfig = new PlatformConfig { Code = 7 };
        await _settings.ReadParameterCommand.ExecuteAsync("GO");
        Assert.Equal((11, 22, 33), (_settings.PlatformConfig.Te, _settings.PlatformConfig.Tm, _settings.PlatformConfig.Tr));

        // A command line of several frames to a pipette that doesn't answer ends at the timeout.
        var absent = new PipetteService();
        await absent.Initialize(Program.Start(DeviceType.Type1ML).CoreService, new PipetteServiceConfig { Name = "absent", IdList = [9], Timeout = TimeSpan.FromSeconds(5) });
        // The 1000 ms query timeout should end the call well before the 30 s WaitAsync guard,
        // which only keeps the test from hanging. The reply is keyed by pipette id.
        var reply = await absent.PipetteList[0].QueryCommandAsync("GOgo07te0011tm0022tr0033", millisecondsTimeout: 1000).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Timeout", reply[9]);
    }
}
