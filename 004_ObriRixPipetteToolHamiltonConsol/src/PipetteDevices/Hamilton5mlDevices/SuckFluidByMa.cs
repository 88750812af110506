/*
 * MA suction command: the shared base parameters plus the CLLD sensitivity cs at Index 17, written
 * after gq (16) and before dm (18).
 */
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// MA_吸液指令 - 电容探测(cLLD)
/// </summary>
public class SuckFluidByMa : SuckFluidBase
{
    public SuckFluidByMa()
    {
    }

    public SuckFluidByMa(uint da) : base(da)
    {
    }

    /// <summary>
    /// 指令代码
    /// </summary>
    public override string CmdCode => "MA";

    /// <summary>
    /// CLLD灵敏度
    /// </summary>
    [NumericAttribute(Minimum = 1, Maximum = 4, Default = 3, Index = 17, Descr = "CLLD灵敏度")]
    public uint cs { get; set; } = 1;
}
