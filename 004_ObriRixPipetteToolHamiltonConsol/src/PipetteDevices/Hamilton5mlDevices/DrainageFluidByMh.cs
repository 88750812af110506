using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// MH 一吸多分 吐液指令参数对象
/// </summary>
public class DrainageFluidByMh : DrainageFluidBase
{
    /// <summary>
    /// 命令行代码
    /// </summary>
    public string CmdCode = "MH";

    /// <summary>
    /// 分液量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Default = 0, Name = "MH", Index = 1, Descr = "分液量")]
    public uint db { get; set; }

    /// <summary>
    /// 排液时间 X*0.01秒
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 999, Default = 100, Name = "MH", Index = 2, Descr = "排液时间，X*0.01=实际时间，单位秒")]
    public uint dd { get; set; } = 100;

    /// <summary>
    /// 防液滴控制
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Default = 0, Name = "MH", Index = 12, Descr = "防液滴控制（ADC；0=关闭，1=开启）")]
    public uint bl { get; set; }

    /// <summary>
    /// 返回检验参数是否合法的结果
    /// </summary>
    public override string CheckValues() => NumericParameters.CheckValues(this, "MH");

    /// <summary>
    /// 获取命令
    /// </summary>
    public override string GetCommandLine() => NumericParameters.GetCommandLine(this, "MH", "MH");
}
