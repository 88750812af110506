/*
 * Holds the parameters of the "MG" aspirate command and turns them into validation messages and a
 * command string. Each property carries one NumericAttribute with no Name, which gives its allowed
 * range and a description. This code never reads the attribute's Default, so starting values come
 * from the initializers; for example, dv starts at 6000 and gx at 10000. CheckValues and
 * GetCommandLine both walk the public properties by reflection and look up each one's attribute.
 * CheckValues compares the value with its range, and GetCommandLine appends the name and
 * zero-padded value. Neither method changes state.
 */
using System.Reflection;
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// Aspirate - 使用MCO吸取液体。
/// 使用设备：XCmd指令，MCO总线
/// </summary>
public class SuckFluidByMg
{
    /// <summary>
    /// 指令代码
    /// </summary>
    public string CmdCode { get => "MG"; }

    /// <summary>
    /// 吸液量
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Descr = "吸液量")]
    public uint da { set; get; }

    /// <summary>
    /// 堵塞检测
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Descr = "堵塞检测")]
    public uint gq { set; get; }

    /// <summary>
    /// 过度抽值
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 9999, Descr = "过度吸气量")]
    public uint dc { set; get; } = 10;

    /// <summary>
    /// Z轴吸液位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Descr = "吸液时Z轴高度")]
    public uint za { set; get; } = 33700;

    /// <summary>
    /// 液面得测位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Descr = "从液体中浮出时的绝对位置")]
    public uint zb { set; get; } = 33700;

    /// <summary>
    /// 液面得测位置
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 20000, Default = 0, Descr = "从液体中浮出时的绝对位置")]
    public uint zd { set; get; } = 0;

    /// <summary>
    /// 容器底部几何信息规格参数      e0取容器信息中的ze（液面转底部）
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 20000, Default = 0, Descr = "容器尾部几何形状与底部的高度 平底为0")]
    public uint zk { set; get; } = 0;

    /// <summary>
    /// 容器底部几何信息规格参数
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 10000, Descr = "容器底部的部分")]
    public uint gx { set; get; } = 10000;

    /// <summary>
    /// 底部Z轴位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Descr = "容器底部的位置")]
    public uint zh { set; get; } = 15200;

    /// <summary>
    /// 结束遍历位置
    /// </summary>
    [NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Descr = "结束遍历位置")]
    public uint zg { set; get; } = 33700;

    /// <summary>
    /// 选择是否在吸入前从物理上排出一定量的空气   通常为0
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Default = 0, Descr = "排气空气量在吸入过程中首先吸收该空气量")]
    public uint df { set; get; } = 0;

    /// <summary>
    /// 吸液结束时需要移动多少空气
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 9999, Descr = "转移空气量")]
    public uint dg { set; get; } = 20;

    /// <summary>
    /// 吸入后的液体中沉淀时间[1/10秒]
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 999, Descr = "吸入后的液体中沉淀时间[1/10秒]")]
    public uint to { set; get; } = 5;

    /// <summary>
    /// 吸液模式 吸空杯子
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Descr = "吸气模式(dj0=简单，dj1=空杯)")]
    public uint dj { set; get; } = 0;

    /// <summary>
    /// 是否启用防液滴控制
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 1, Descr = "防液滴控制（ADC；0=关闭，1=开启）")]
    public uint bl { set; get; } = 0;

    /// <summary>
    /// 混合体积
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 125400, Descr = "混合体积的增量")]
    public uint dm { set; get; } = 0;

    /// <summary>
    /// 混合的次数
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 99, Descr = "混合循环次数")]
    public uint dn { set; get; } = 0;

    /// <summary>
    /// 混合体积的深度
    /// </summary>
    [NumericAttribute(Minimum = 0, Maximum = 20000, Descr = "表面进行混合体积的以下步骤")]
    public uint zy { set; get; } = 0;

    /// <summary>
    /// 混合速度
    /// </summary>
    [NumericAttribute(Minimum = 20, Maximum = 56000, Default = 22350, Descr = "混合流量")]
    public uint _do { set; get; } = 22350;

    /// <summary>
    /// 吸液速度
    /// </summary>
    [NumericAttribute(Minimum = 20, Maximum = 56000, Default = 22350, Descr = "该参数对应于吸入或分配期间的柱塞速度")]
    public uint dv { set; get; } = 6000;

    /// <summary>
    /// Z轴上升速度
    /// </summary>
    [NumericAttribute(Minimum = 20, Maximum = 15000, Default = 1000, Descr = "抽吸或分配后尖端从液体中抽出的速度交换速度[增量/秒]")]
    public uint zu { set; get; } = 1000;

    /// <summary>
    /// ctor
    /// </summary>
    public SuckFluidByMg()
    {
    }

    /// <summary>
    /// ctor
    /// </summary>
    public SuckFluidByMg(uint da)
    {
        // Sets only the volume. Every other parameter keeps its initializer value.
        this.da = da;
    }


    /// <summary>
    /// 检测参数是否合法
    /// </summary>
    /// <returns></returns>
    public string CheckValues()
    {
        // Each failing check adds one message. With no failures the joined result is an empty
        // string.
        IList<string> messages = new List<string>();

        Type type = GetType();
        PropertyInfo[] properties = type.GetProperties();
        foreach (PropertyInfo property in properties)
        {
            // CmdCode is a property here and holds "MG", which double.Parse cannot read, so it is
            // skipped before parsing.
            if (property.Name == "CmdCode") continue;
            // Every remaining property is a uint, so its text parses cleanly into a double for the
            // range comparison.
            double value = double.Parse(property.GetValue(this)!.ToString()!);

            // These attributes carry no Name, so the IsNullOrEmpty test is what matches them. An
            // entry named "MG" would also match, and the first match wins.
            NumericAttribute? attr = property.GetCustomAttributes(typeof(NumericAttribute)).OfType<NumericAttribute>()
                .FirstOrDefault(x => x.Name == "MG" || string.IsNullOrEmpty(x.Name));
            if (attr is not null)
                if (value < attr.Minimum || value > attr.Maximum)
                    messages.Add($"{property.Name} 参数有误，当前值为：{value} ，值应在 [{attr.Minimum} - {attr.Maximum}] 范围内。属性释义：[{attr.Descr}]");
        }

        // Cross-field rule: the bottom position zh may not exceed the aspirate position za. With
        // the defaults 15200 and 33700 the check passes.
        if (zh > za)
            messages.Add($"参数有误，zh值需要小于za. zh:{zh} za:{za}");

        return string.Join("," + Environment.NewLine, messages);
    }

    /// <summary>
    /// 获取指令代码
    /// </summary>
    /// <returns>返回吸液指令代码</returns>
    public string GetCommandLine()
    {
        // Values are not range-checked here, and a value wider than its format is still written in
        // full, so CheckValues should run first.
        IList<string> commandList = new List<string> { "MG" };

        Type type = GetType();

        PropertyInfo[] properties = type.GetProperties();

        foreach (PropertyInfo property in properties)
        {
            // Same skip as in CheckValues, so the code appears only once, as the first element.
            if (property.Name == "CmdCode") continue;
            double value = double.Parse(property.GetValue(this)!.ToString()!);

            NumericAttribute? attr = property
                .GetCustomAttributes(typeof(NumericAttribute)).OfType<NumericAttribute>()
                .FirstOrDefault(x => x.Name == "MG" || string.IsNullOrEmpty(x.Name));

            if (attr is not null)
            {
                // The loop counts the digits of Maximum to build the padding format. For da, with
                // Maximum 125400, it divides by ten five times (12540, 1254, 125.4, 12.54, 1.254),
                // giving "000000", so da 500 is written "da000500". For dc, with Maximum 9999, the
                // format is "0000", so the initial 10 becomes "dc0010". A Maximum of 1 keeps the
                // single "0", so gq 0 is written "gq0".
                double maximum = attr.Maximum;
                string format = "0";
                while (maximum * 0.1 >= 1)
                {
                    maximum *= 0.1;
                    format += "0";
                }

                // Trim('_') turns _do into "do", because a property cannot be named do without the
                // underscore, since do is a C# keyword.
                commandList.Add($"{property.Name.Trim('_')}{value.ToString(format)}");
            }
        }

        // The parts are concatenated directly, so each value's fixed width marks where the next
        // parameter name begins.
        return string.Join("", commandList);
    }
}
