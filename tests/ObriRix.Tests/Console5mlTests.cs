/*
 * Drives the 5 ml console view model and checks the command lines it logs, replies from pipettes 1
 * and 2, parameter range checks and the JSON and parameter-list paths. Each test takes the first
 * pipette of the first loaded 5 ml device and the console view model from a new locator, and reads
 * pipette state back through a raw query. Range failures are asserted two ways: the log names the
 * parameter and its value, and no reply from pipette 1 appears.
 */
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Entities;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 25-36a: the 5 ml console's commands act on every enabled pipette (1 and 2 on the stand-in).
/// </summary>
public class Console5mlTests
{
    private readonly Console5mlViewModel _console;
    private readonly PipetteItem _pipette;

    public Console5mlTests()
    {
        _pipette = Program.Load5ml()[0].PipetteList[0];
        _console = new ViewModelLocator().Console5mlVM;
    }

    private async Task<string> Query(string command) => (await _pipette.QueryCommandAsync(command))[_pipette.Id];

    [Fact]
    public async Task InitialiseZAxisPumpAndSqueezer()
    {
        // One Logged call wraps all three initialisations, so a single log holds the Z axis, pump
        // and squeezer replies.
        var log = await Program.Logged(async () =>
        {
            await _console.InitializeCommand.ExecuteAsync("Zaxis");
            await _console.InitializeCommand.ExecuteAsync("Pump");
            await _console.InitializeCommand.ExecuteAsync("Squeezer");
        });
        Assert.Contains("Z轴初始化反馈:[1, ZIid0001er00],[2, ZIid0002er00]", log);
        Assert.Contains("泵初始化反馈:[1, DIid0001er00],[2, DIid0002er00]", log);
        Assert.Contains("套筒反馈:[1, SIid0001er00],[2, SIid0002er00]", log);
        // After all three, both QW flags must be 1, where the 1 ml tests each fix only one.
        Assert.EndsWith("qw11", await Query("QW"));
    }

    [Fact]
    public async Task MoveZAxis()
    {
        _console.ConsoleConfig.ZDistanceValue = 25000;
        await _console.MoveDistanceCommand.ExecuteAsync(null);
        Assert.EndsWith("rz25000", await Query("RZ"));
    }

    [Fact]
    public async Task QueryZHeight()
    {
        _console.ConsoleConfig.ZDistanceValue = 21000;
        // The move comes first so the rz query has a known height to report.
        await _console.MoveDistanceCommand.ExecuteAsync(null);
        var log = await Program.Logged(() => _console.QueryCommand.ExecuteAsync("rz"));
        Assert.Contains("查询Z轴高度位置反馈:[1, RZid0001er00rz21000],[2, RZid0002er00rz21000]", log);
    }

    [Fact]
    public async Task InstallAndUninstallTip()
    {
        // Only zb is set here; the logged MC line shows it verbatim, while za and zg keep values
        // not set in this test.
        _console.ConsoleConfig.PickTipEntity.zb = 32000;
        var log = await Program.Logged(() => _console.InstallTipCommand.ExecuteAsync(null));
        Assert.Contains("装取tip头反馈:[1, MCid0001er00],[2, MCid0002er00]", log);
        Assert.Contains("cmd:MCza30000zb32000zg33700", log);
        Assert.EndsWith("rt1", await Query("RT"));

        await _console.UninstallTipCommand.ExecuteAsync(null);
        Assert.EndsWith("rt0", await Query("RT"));
    }

    [Fact]
    public async Task AspirateFromVolumeHeightAndSpeed()
    {
        var config = _console.ConsoleConfig.SuckFluidConfig;
        (config.da, config.height, config.speed) = (2, 30000, 15000);
        var used = _pipette.UsedVolumn;
        var log = await Program.Logged(() => _console.SuckFluidCommand.ExecuteAsync(null));
        Assert.Contains("吸液反馈:[1, MEid0001er00],[2, MEid0002er00]", log);
        Assert.Contains("cmd:MEda000044dc0010zd15000zk00000gx10000zh15200zc30000zi0745", log);
        // da 2 goes out as 000044 and UsedVolumn grows by 44, so the counter follows the value
        // sent, not the one entered.
        Assert.Equal(used + 44, _pipette.UsedVolumn);

        // 30000 is outside the accepted zd range, so the command stops with a zd error naming that
        // value.
        config.speed = 30000;
        log = await Program.Logged(() => _console.SuckFluidCommand.ExecuteAsync(null));
        Assert.Contains("zd 参数有误，当前值为：30000", log);
        Assert.DoesNotContain("MEid0001", log);
    }

    [Fact]
    public async Task AspirateV2FromParameterList()
    {
        // ChangeType fills the suck parameter list for the selected type; the V2 command then
        // reads the edited da and dv from it.
        _console.ConsoleConfig.SuckFluidConfig.SuckType = 2;
        _console.ChangeTypeCommand.Execute("suck");
        _console.SuckParamEntities.Single(x => x.Name == "da").Value = 3;
        _console.SuckParamEntities.Single(x => x.Name == "dv").Value = 8000;

        var log = await Program.Logged(() => _console.SuckFluidV2Command.ExecuteAsync(null));

        // SuckJson is rewritten from the list, starting with the command code; da 3 goes out as
        // 000067.
        Assert.StartsWith("{\"CmdCode\":\"ME\",", _console.SuckJson);
        Assert.Contains("\"dv\":8000", _console.SuckJson);
        Assert.Contains("吸液反馈:[1, MEid0001er00],[2, MEid0002er00]", log);
        Assert.Contains("cmd:MEda000067", log);
    }

    [Fact]
    public async Task DispenseFromVolumeAndHeight()
    {
        var config = _console.ConsoleConfig.DrainageFluidConfig;
        (config.da, config.height) = (2, 30000);
        var log = await Program.Logged(() => _console.DrainageFluidCommand.ExecuteAsync(null));
        Assert.Contains("分液反馈:[1, MLid0001er00],[2, MLid0002er00]", log);

        // Height 34000 is rejected under the name za, while aspirate height appeared as zc.
        config.height = 34000;
        log = await Program.Logged(() => _console.DrainageFluidCommand.ExecuteAsync(null));
        Assert.Contains("za 参数有误，当前值为：34000", log);
        Assert.DoesNotContain("MLid0001", log);
    }

    [Fact]
    public async Task DispenseV2FromParameterList()
    {
        // Type 2 selects the MH dispense command; db 1 goes out as 000022.
        _console.ConsoleConfig.DrainageFluidConfig.DrainageType = 2;
        _console.ChangeTypeCommand.Execute("drainage");
        _console.DrainageParamEntities.Single(x => x.Name == "db").Value = 1;

        var log = await Program.Logged(() => _console.DrainageFluidV2Command.ExecuteAsync(null));

        Assert.StartsWith("{\"CmdCode\":\"MH\",", _console.DrainageJson);
        Assert.Contains("分液反馈:[1, MHid0001er00],[2, MHid0002er00]", log);
        Assert.Contains("cmd:MHdb000022dd100za33700zb33700ze00000", log);

        // db is checked in steps: 6000 is 134194 steps, past the 125400 limit.
        _console.DrainageParamEntities.Single(x => x.Name == "db").Value = 6000;
        log = await Program.Logged(() => _console.DrainageFluidV2Command.ExecuteAsync(null));
        Assert.Contains("db 参数有误，当前值为：134194", log);
        Assert.DoesNotContain("MHid0001", log);
    }

    [Fact]
    public void ChangeTypeListsParametersOfTheType()
    {
        // Type 3 lists cs with limits 1 to 4 and leaves out ps.
        _console.ConsoleConfig.SuckFluidConfig.SuckType = 3;
        _console.ChangeTypeCommand.Execute("suck");
        var cs = _console.SuckParamEntities.Single(x => x.Name == "cs");
        Assert.Equal((1.0, 4.0), (cs.MinNumber, cs.MaxNumber));
        Assert.DoesNotContain(_console.SuckParamEntities, x => x.Name == "ps");

        _console.ConsoleConfig.DrainageFluidConfig.DrainageType = 1;
        _console.ChangeTypeCommand.Execute("drainage");
        // Dispense parameters carry one attribute per command: ML's index for za is 1, MH's 3.
        Assert.Equal(1, _console.DrainageParamEntities.Single(x => x.Name == "za").Index);
    }

    [Fact]
    public async Task ImportJson()
    {
        // An MG code sets aspirate type 1 and fills both the MG config and the da entry of the
        // list.
        _console.SuckJson = "{\"CmdCode\":\"MG\",\"da\":5,\"zb\":30000}";
        // The command is synchronous, so Task.Run turns it into the task that Program.Alerts
        // awaits.
        var alerts = await Program.Alerts(() => Task.Run(() => _console.ImportJsonCommand.Execute("suck")));
        Assert.Equal(AlertMessageLevel.Success, Assert.Single(alerts).Level);
        Assert.Equal(1, _console.ConsoleConfig.SuckFluidConfig.SuckType);
        Assert.Equal(30000u, _console.ConsoleConfig.SuckFluidConfig.SuckFluidByMg.zb);
        Assert.Equal(5u, _console.SuckParamEntities.Single(x => x.Name == "da").Value);

        // Cut-off JSON must raise exactly one Error alert.
        _console.DrainageJson = "{\"CmdCode\":";
        alerts = await Program.Alerts(() => Task.Run(() => _console.ImportJsonCommand.Execute("drainage")));
        Assert.Equal(AlertMessageLevel.Error, Assert.Single(alerts).Level);
    }

    [Fact]
    public void DescribeParametersOpensWindow()
    {
        ShowViewMessage shown = null;
        // The local keeps the recipient alive for the weak registration during the send, and it is
        // unregistered at once so later sends don't reach it.
        var recipient = new object();
        WeakReferenceMessenger.Default.Register<ShowViewMessage, string>(recipient, "Hamilton5mlConsole", (_, m) => shown = m);
        _console.DescSuckFluidCommand.Execute(null);
        WeakReferenceMessenger.Default.UnregisterAll(recipient);

        // Main5mlWindow.OnShowView opens a window for ViewType.Dialog.
        Assert.Equal(("DescSuckFluidWiondow", ViewType.Dialog), (shown.ViewName, shown.ViewType));
        Assert.Same(_console, shown.Data);
        Assert.Contains(_console.SuckParamEntities, x => x.Name == "cs");
    }

    [Fact]
    public async Task PressureCurveStartAndRead()
    {
        // Start is expected to warn while both pipettes are enabled; the later start and read run
        // with only pipette 1.
        var alerts = await Program.Alerts(() => _console.PressureCurveCommand.ExecuteAsync("start"));
        Assert.Equal(AlertMessageLevel.Warning, Assert.Single(alerts).Level);

        var second = Program.Load5ml()[0].PipetteList[1];
        second.IsEnabled = false;
        try
        {
            // The selection-changed message follows each IsEnabled change; finally re-enables
            // pipette 2 and resends it even if a command throws, so other tests see both pipettes.
            WeakReferenceMessenger.Default.Send(new NotifierMessage5ml("Device5mlSelectedChanged"));
            await _console.PressureCurveCommand.ExecuteAsync("start");
            alerts = await Program.Alerts(() => _console.PressureCurveCommand.ExecuteAsync("read"));
        }
        finally
        {
            second.IsEnabled = true;
            WeakReferenceMessenger.Default.Send(new NotifierMessage5ml("Device5mlSelectedChanged"));
        }

        // The read's only alert ends with the saved file path, after the last 已存 marker.
        var path = alerts.Single().Content.Split("已存").Last();
        var lines = File.ReadAllLines(path);
        // Five lines; the first and fifth both come from pipette 1 and differ in their li field.
        Assert.Equal(5, lines.Length);
        Assert.StartsWith("QIid0001er00li4750ln50 ", lines[0]);
        Assert.StartsWith("QIid0001er00li4950ln50 ", lines[4]);
    }
}
