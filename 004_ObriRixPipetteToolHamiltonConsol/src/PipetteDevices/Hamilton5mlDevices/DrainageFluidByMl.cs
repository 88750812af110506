/*
 * Validates and serializes the shared dispense parameters for the "ML" command. Both methods walk
 * the public properties by reflection, and that walk includes the inherited base properties.
 * CmdCode is a field, not a property, so the walk never reaches it and needs no skip.
 */
using System.Reflection;
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// 对应xCmd吐液指令参数对象
/// </summary>
public class DrainageFluidByMl : DrainageFluidBase
{
    /// <summary>
    /// 命令行代码
    /// </summary>
    public string CmdCode = "ML";
    
    /// <summary>
    /// 返回检验参数是否合法的结果
    /// </summary>
    /// <returns></returns>
    public override string CheckValues()
    {
        // Each failing check adds one message. With no failures the joined result is an empty
        // string.
        IList<string> messages = new List<string>();

        Type type = GetType();
        PropertyInfo[] properties = type.GetProperties();
        foreach (PropertyInfo property in properties)
        {
            double value = double.Parse(property.GetValue(this)!.ToString()!);

            // Each property has two attributes; here only the "ML" entry's range is checked.
            NumericAttribute? attr = property.GetCustomAttributes(typeof(NumericAttribute)).OfType<NumericAttribute>()
                .FirstOrDefault(x => x.Name == "ML");
            if (attr is not null)
                if (value < attr.Minimum || value > attr.Maximum)
                    messages.Add($"{property.Name} 参数有误，当前值为：{value} ，值应在 [{attr.Minimum} - {attr.Maximum}] 范围内。属性释义：[{attr.Descr}]");
        }

        // Cross-field rule: the bottom position zh may not exceed za, and equal values pass.
        if (zh > za)
            messages.Add($"参数有误，zh值需要小于za. zh:{zh} za:{za}");

        return string.Join("," + Environment.NewLine, messages);
    }

    /// <summary>
    /// 获取命令
    /// </summary>
    /// <returns></returns>
    public override string GetCommandLine()
    {
        // The command starts with its code. Each property then appends its name and zero-padded
        // value, with no separator between parts.
        IList<string> commandList = new List<string> { "ML" };

        Type type = GetType();

        PropertyInfo[] properties = type.GetProperties();

        foreach (PropertyInfo property in properties)
        {
            double value = double.Parse(property.GetValue(this)!.ToString()!);
            NumericAttribute? attr = property
                .GetCustomAttributes(typeof(NumericAttribute)).OfType<NumericAttribute>()
                .FirstOrDefault(x => x.Name == "MH");

            if (attr is not null)
            {
                // The loop counts the digits of Maximum to set the padding width. For 33700 it
                // runs four times (3370, 337, 33.7, 3.37), giving "00000", so za 33700 is written
                // "za33700".
                double maximum = attr.Maximum;
                string format = "0";
                while (maximum * 0.1 >= 1)
                {
                    maximum *= 0.1;
                    format += "0";
                }

                commandList.Add($"{property.Name.Trim('_')}{value.ToString(format)}");
            }
        }

        return string.Join("", commandList);
    }
}
