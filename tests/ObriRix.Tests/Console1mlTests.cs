/*
 * Drives the 1 ml console view model through its commands and checks three things: the reply text
 * in the log, state kept on the first pipette, and what that pipette answers to a later raw query.
 * The constructor loads the 1 ml setup, takes the first pipette of the first device, gets the
 * console view model and runs the device selection command before any command is tried. Query
 * keeps only this pipette's reply from the per-id result.
 */
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 9-20: the 1 ml console's commands act on every enabled pipette (1 and 2 on the stand-in).
/// </summary>
public class Console1mlTests
{
    private readonly ConsoleViewModel _console;
    private readonly PipetteItem _pipette;

    public Console1mlTests()
    {
        _pipette = Program.Load1ml()[0].PipetteList[0];
        _console = new ViewModelLocator().ConsoleVM;
        new ViewModelLocator().DeviceVM.DeviceSelectedChangedCommand.Execute(null);
    }

    private async Task<string> Query(string command) => (await _pipette.QueryCommandAsync(command))[_pipette.Id];

    [Fact]
    public async Task InstallAndUninstallTip()
    {
        // The tip code set here must come back as CurrentTipType, and RT replies end in rt1 after
        // install and rt0 after removal.
        _console.ConsoleConfig.TipTypeCode = 5;
        var log = await Program.Logged(() => _console.TipInstallCommand.ExecuteAsync(null));
        Assert.Contains("装取Tip头反馈:[1, GTid0001er00],[2, GTid0002er00]", log);
        Assert.Equal(5u, _pipette.CurrentTipType);
        Assert.EndsWith("rt1", await Query("RT"));

        log = await Program.Logged(() => _console.TipUninstallCommand.ExecuteAsync(null));
        Assert.Contains("丢卸Tip反馈:[1, GUid0001er00],[2, GUid0002er00]", log);
        Assert.EndsWith("rt0", await Query("RT"));
    }

    [Fact]
    public async Task InitialiseZAxis()
    {
        await _console.InitZaxisCommand.ExecuteAsync(null);
        // The pattern fixes only the first flag after qw; the second may be 0 or 1, the reverse of
        // the pump check below.
        Assert.Matches("qw1[01]$", await Query("QW"));
    }

    [Fact]
    public async Task InitialisePump()
    {
        _pipette.CurrentTipType = 7;
        await _console.InitPumpCommand.ExecuteAsync(null);
        // Pump initialisation clears the stored tip type, set to 7 just above so the change shows.
        Assert.Null(_pipette.CurrentTipType);
        Assert.Matches("qw[01]1$", await Query("QW"));
    }

    [Fact]
    public async Task MoveZAxisAndReadItBack()
    {
        _console.ConsoleConfig.ZDistanceValue = 1234;
        // Only pipette 1's reply is asserted for the move; 1234 reads back zero-padded to five
        // digits as rz01234.
        var log = await Program.Logged(() => _console.MoveZaxisCommand.ExecuteAsync("1"));
        Assert.Contains("[1, GZid0001er00]", log);
        Assert.EndsWith("rz01234", await Query("RZ"));

#pragma warning disable CS0618 // job 20 keeps the obsolete read
        log = await Program.Logged(() => _console.OnReadZdistance());
#pragma warning restore CS0618
        // The read-back expects 01234 from both pipettes.
        Assert.Contains("[1, RZid0001er00rz01234],[2, RZid0002er00rz01234]", log);
    }

    [Fact]
    public async Task AspirateAndDispenseCountVolume()
    {
        var used = _pipette.UsedVolumn;
        _console.ConsoleConfig.SuckFluidConfig.Volume = 300;
        var log = await Program.Logged(() => _console.SuckFluidCommand.ExecuteAsync(null));
        Assert.Contains("[1, GAid0001er00],[2, GAid0002er00]", log);
        // Aspirating 300 raises UsedVolumn by 300 with the dispense counter at 0; dispensing 100
        // then gives used + 200 and a count of 1.
        Assert.Equal(used + 300, _pipette.UsedVolumn);
        Assert.Equal(0, _pipette.DrainageNumberBySuck);

        _console.ConsoleConfig.DrainageFluidConfig.Volume = 100;
        log = await Program.Logged(() => _console.DrainageFluidCommand.ExecuteAsync(null));
        Assert.Contains("[1, GDid0001er00],[2, GDid0002er00]", log);
        Assert.Equal(used + 200, _pipette.UsedVolumn);
        Assert.Equal(1, _pipette.DrainageNumberBySuck);
    }

    [Fact]
    public void TransferAspirateSettingsToDispense()
    {
        var suck = _console.ConsoleConfig.SuckFluidConfig;
        suck.Volume = 420;
        suck.FluidCode = 6;
        suck.PositionValue = 800;
        _console.ConsoleConfig.DrainageFluidConfig.IsFixedProbe = false;

        _console.TransferRightCommand.Execute(null);

        var drain = _console.ConsoleConfig.DrainageFluidConfig;
        Assert.Equal((420u, 6u, 800u, false), (drain.Volume, drain.FluidCode, drain.PositionValue, drain.IsFixedProbe));
        // The dispense config must be a separate object holding copied values, not the aspirate
        // config itself.
        Assert.NotSame(suck, drain);
    }

    [Fact]
    public async Task ReadParameter()
    {
        // The lower-case qt argument yields QT replies from both pipettes together with the
        // description text.
        var log = await Program.Logged(() => _console.ReadParameterCommand.ExecuteAsync("qt"));
        Assert.Contains("查询部件号/版本号/序列号", log);
        Assert.Contains("[1, QTid0001er00rv0100snSTUBCAN000101],[2, QTid0002er00rv0100snSTUBCAN000102]", log);
    }

    [Fact]
    public async Task ReadPressureCurveToFiles()
    {
        var folder = Path.Combine("CurveData", DateTime.Now.ToString("yyyyMMdd"));
        // The dated folder is cleared first so each Single sees only files written by this run.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);

        var alerts = await Program.Alerts(() => _console.ReadParameterCommand.ExecuteAsync("PressureCurve"));

        // Each pipette gets a file named with its number as prefix; pipette 1's holds five lines,
        // the first its QI reply, the last 51 space-separated fields.
        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(folder, "1_*.txt")));
        Assert.Equal(5, lines.Length);
        Assert.StartsWith("QIid0001er00li4750ln50 ", lines[0]);
        Assert.Equal(51, lines[4].Split(' ').Length);
        Assert.Single(Directory.GetFiles(folder, "2_*.txt"));
        // The last alert, not the only one, carries the completion text.
        Assert.Equal("读取移液枪压力曲线完成", alerts.Last().Content);
    }

    [Fact]
    public async Task ReconnectKeepsPipettesAnswering()
    {
        _console.ReconnCommand.Execute(null);
        Assert.StartsWith("VPid0001er00", await Query("VP"));
    }
}
