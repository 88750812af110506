/*
 * Holds the suction parameters shared by the ME and MA commands; each subclass supplies CmdCode
 * and adds its own parameters. CheckValues and GetCommandLine pass "" to NumericParameters, so the
 * attributes here, which have no Name set, are the ones used. Because the runtime type is
 * reflected, subclass properties are merged in by Index, filling the slots the base leaves free
 * (9, 12, 14, 17). NumericAttribute.Default is not read; the initializers below are the values
 * sent. Example: da = 300 and dc = 10 begin the parameters as "da000300dc0010", since da pads to 6
 * digits and dc to 4.
 */
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// 吸液公共参数(ME、MA)
/// </summary>
public abstract class SuckFluidBase
{
    /// <summary>
    /// 吸液量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Index = 1, Descr = "吸液量")]
    public uint da { get; set; }

    /// <summary>
    /// 过度吸气量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 9999, Index = 2, Descr = "过度吸气量")]
    public uint dc { get; set; } = 10;

    /// <summary>
    /// 吸液跟随下降高度
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 20000, Index = 3, Descr = "吸液跟随下降高度")]
    public uint zd { get; set; } = 1600;

    /// <summary>
    /// 容器底部几何形状的高度
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 20000, Index = 4, Descr = "容器底部几何形状的高度 平底为 0")]
    public uint zk { get; set; }

    /// <summary>
    /// 容器底部的部分
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 10000, Index = 5, Descr = "容器底部的部分")]
    public uint gx { get; set; } = 10000;

    /// <summary>
    /// 容器底部的位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Index = 6, Descr = "容器底部的位置")]
    public uint zh { get; set; } = 15200;

    /// <summary>
    /// LLD搜索位置,吸液位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Index = 7, Descr = "LLD搜索位置,吸液位置")]
    public uint zc { get; set; } = 33700;

    /// <summary>
    /// 浸入液面高度
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 9999, Index = 8, Descr = "浸入液面高度")]
    public uint zi { get; set; } = 8;

    /// <summary>
    /// 排气空气量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Default = 0, Index = 10, Descr = "排气空气量在吸入过程中首先吸收该空气量")]
    public uint df { get; set; }

    /// <summary>
    /// 转移空气量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 9999, Index = 11, Descr = "转移空气量")]
    public uint dg { get; set; } = 20;

    /// <summary>
    /// 吸入后的液体中沉淀时间[1/10秒]
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 999, Index = 13, Descr = "吸入后的液体中沉淀时间[1/10秒]")]
    public uint to { get; set; } = 1;

    /// <summary>
    /// 防液滴控制
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Index = 15, Descr = "防液滴控制（ADC；0=关闭，1=开启）")]
    public uint bl { get; set; }

    /// <summary>
    /// 堵塞检测
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Index = 16, Descr = "堵塞检测")]
    public uint gq { get; set; }

    /// <summary>
    /// 混合体积的增量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Index = 18, Descr = "混合体积的增量")]
    public uint dm { get; set; }

    /// <summary>
    /// 混合循环次数
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 99, Index = 19, Descr = "混合循环次数")]
    public uint dn { get; set; }

    /// <summary>
    /// 表面进行混合体积的以下步骤
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 20000, Index = 20, Descr = "表面进行混合体积的以下步骤")]
    public uint zy { get; set; }

    /// <summary>
    /// 混合流量
    /// </summary>
    [NumericAttribute(Minimum = 20, Maximum = 56000, Default = 22350, Index = 21, Descr = "混合流量")]
    public uint _do { get; set; } = 22350;

    /// <summary>
    /// 吸入速度
    /// </summary>
    [NumericAttribute(Minimum = 20, Maximum = 56000, Default = 22350, Index = 22, Descr = "吸入速度1，该参数对应于吸入或分配期间的柱塞速度")]
    public uint dv { get; set; } = 6000;

    /// <summary>
    /// 抽出速度
    /// </summary>
    [NumericAttribute(Minimum = 20, Maximum = 15000, Default = 1000, Index = 23, Descr = "抽吸或分配后尖端从液体中抽出的速度交换速度[增量/秒]")]
    public uint zu { get; set; } = 1000;

    /// <summary>
    /// Keeps every initializer default, with da at 0.
    /// </summary>
    protected SuckFluidBase()
    {
    }

    /// <summary>
    /// Initializers run before this body, so only da differs from the defaults; a da above 125400
    /// is accepted here and is reported only by CheckValues.
    /// </summary>
    protected SuckFluidBase(uint da)
    {
        this.da = da;
    }

    /// <summary>
    /// 命令代码
    /// </summary>
    public abstract string CmdCode { get; }

    /// <summary>
    /// 检测参数是否合法
    /// </summary>
    public string CheckValues() => NumericParameters.CheckValues(this, "");

    /// <summary>
    /// 获取指令代码
    /// </summary>
    public string GetCommandLine() => NumericParameters.GetCommandLine(this, CmdCode, "");
}
