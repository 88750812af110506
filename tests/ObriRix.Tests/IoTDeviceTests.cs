/*
 * Checks command builders and reply parsers from the device library by exact output: Hamilton and
 * Keyto syringe pump builders, ME and MA command lines with their range check, selector valve
 * status parsing and pipettor reply resolvers. Builders append codes in call order, Loop wraps its
 * body between g and G plus the count, and ExecuteCommand appends R.
 */
using ObriRix.IoTDevice.Builder;
using ObriRix.IoTDevice.Client.Hamilton.PSD;
using ObriRix.IoTDevice.Enums.Aicis;
using ObriRix.IoTDevice.Enums.KeyTo;
using ObriRix.IoTDevice.Model.Paramter;
using ObriRix.IoTDevice.Model.Result;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 37-41: the 003 library parts that build.
/// </summary>
public class IoTDeviceTests
{
    [Fact]
    public void HamiltonPsdBuildsCommandWithLoopAndVolumes()
    {
        var builder = HamiltonPSDCMDBuilder.New('2', 2.0);
        builder.InitCMD(InitValvePosition.Left, 10)
            .SwitchValveInput(1)
            .Loop(b => ((HamiltonPSDCMDBuilder)b).SuckSyrRelVol(50).DispSyrRel(7, true), 3);
        builder.MoveSyrAbsVol(101).ExecuteCommand();

        // The loop body converts with this builder's ratio (2.0), not the default 0.6.
        Assert.Equal("Y10I1gP100d7G3A202R", builder.CommandBuilder.ToString());
    }

    [Fact]
    public void HamiltonPsdInitWithoutPositionUsesW()
    {
        var builder = HamiltonPSDCMDBuilder.New();
        // Ignore gives W with no number, and a null output port gives a bare O.
        builder.InitCMD(InitValvePosition.Ignore).SwitchValveOutput(null).ExecuteCommand();
        Assert.Equal("WOR", System.Text.Encoding.ASCII.GetString(builder.GetByteArray()));
        // Stop terminates the moves in progress; it doesn't run the buffer.
        Assert.Equal("T", HamiltonPSDCMDBuilder.New().StopCommand().CommandBuilder.ToString());
    }

    [Fact]
    public void KeytoPsdBuildsCommand()
    {
        var builder = KeytoPSDCMDBBuilder.New();
        builder.InitValveAndPistonCommand(KeytoSwitchType.CCW, 5)
            .SwitchValveInputPortCommand(2)
            .MovePistonSuckRelPosCommand(300)
            .Loop(b => b.DelayCommand(100), 2)
            .ExecuteCommand();

        Assert.Equal("Y5I2P300gM100G2R", builder.CommandBuilder.ToString());
    }

    [Fact]
    public void MeAndMaCommandLinesAndMaRangeCheck()
    {
        var me = new SuckFluidByMeV2(1500);
        // da carries the 1500 passed in; the rest of the line pins the other fields and their
        // order.
        Assert.Equal("MEda001500dc0010zd01600zk00000gx10000zh15200zc33700zi0008zg33700df000000"
                     + "dg0020zq0280to001dj0bl0gq0ps1dm000000dn00zy00000do22350dv06000zu01000", me.GetCommandLine());

        var ma = new SuckFluidByMaV2(200) { ZH = 100 };
        Assert.StartsWith("MAda000200dc0010zd01600zk00000gx10000zh00100", ma.GetCommandLine());
        // ZH 100 goes out padded as zh00100, and CheckValues reports exactly one error, for ZH.
        var errors = ma.CheckValues();
        Assert.Single(errors);
        Assert.StartsWith("ZH ", errors[0]);
    }

    [Fact]
    public void ValveStateParsesStatusBytes()
    {
        var state = new AsiciSelectorValveState(new byte[] { 0x40, 3, 1, 10, 2, 4, 50 });
        Assert.Equal(AicisState.idle, state.State);
        Assert.Equal(3, state.CurChannelID);
        Assert.Equal(10, state.MaxChannelNum);
        Assert.Equal(AicisState.error, new AsiciSelectorValveState(new byte[] { 0x20, 0, 0, 0, 0, 0, 0 }).State);
        // A three-byte array throws ArgumentException, while seven bytes parse.
        Assert.Throws<ArgumentException>(() => new AsiciSelectorValveState(new byte[3]));
    }

    [Fact]
    public void PipettorReplyChecks()
    {
        // True for rt1, false for rt0, and null when the reply has no rt field.
        Assert.True(HamiltonPipettorResult.TipCheckResultResolver("RTid0001er00rt1"));
        Assert.False(HamiltonPipettorResult.TipCheckResultResolver("RTid0001er00rt0"));
        Assert.Null(HamiltonPipettorResult.TipCheckResultResolver("QWid0001er00"));

        // True for er00, false for er51, and null when the reply stops before the er field.
        Assert.True(HamiltonPipettorResult.ActResultResolver("ZIid0001er00"));
        Assert.False(HamiltonPipettorResult.ActResultResolver("ZIid0001er51"));
        Assert.Null(HamiltonPipettorResult.ActResultResolver("ZIid0001"));
    }
}
