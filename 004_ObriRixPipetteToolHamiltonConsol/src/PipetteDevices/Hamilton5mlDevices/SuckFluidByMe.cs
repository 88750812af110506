/*
 * ME suction command: the base parameters plus zg, zq, dj and ps. Their Indexes 9, 12, 14 and 17
 * slot between the base ones, so zg, for example, is written after zi (8) and before df (10).
 */
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// ME_吸液指令 - 压力探测(pLLD)
/// </summary>
public class SuckFluidByMe : SuckFluidBase
{
    public SuckFluidByMe()
    {
    }

    /// <summary>
    /// Sets only da; zg keeps 33700, zq keeps 280 and ps keeps 1, which lies inside its 1 to 4
    /// range.
    /// </summary>
    public SuckFluidByMe(uint da) : base(da)
    {
    }

    /// <summary>
    /// 指令代码
    /// </summary>
    public override string CmdCode => "ME";

    /// <summary>
    /// 结束遍历位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Index = 9, Descr = "结束遍历位置")]
    public uint zg { get; set; } = 33700;

    /// <summary>
    /// 离开高度
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 9999, Default = 280, Index = 12, Descr = "离开高度")]
    public uint zq { get; set; } = 280;

    /// <summary>
    /// 吸气模式
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Index = 14, Descr = "吸气模式(dj0=简单，dj1=空杯)")]
    public uint dj { get; set; }

    /// <summary>
    /// 压力探测灵敏度
    /// </summary>
    [NumericAttribute(Minimum = 1, Maximum = 4, Default = 3, Index = 17, Descr = "pLLD灵敏度(压力探测灵敏度)")]
    public uint ps { get; set; } = 1;
}
