/*
 * Reflects over the uint properties whose NumericAttribute has the requested Name, and either
 * lists the out-of-range values or joins them into a command line.
 */
using System.Reflection;
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// 按 NumericAttribute 检查参数范围、生成命令行：参数按 Index 排列，宽度取最大值的位数
/// </summary>
internal static class NumericParameters
{
    internal static string CheckValues(object obj, string attributeName)
    {
        var messages = Parameters(obj, attributeName)
            .Where(x => x.value < x.attr.Minimum || x.value > x.attr.Maximum)
            .Select(x => $"{x.name} 参数有误，当前值为：{x.value} ，值应在 [{x.attr.Minimum} - {x.attr.Maximum}] 范围内。属性释义：[{x.attr.Descr}]");
        return string.Join("," + Environment.NewLine, messages);
    }

    internal static string GetCommandLine(object obj, string cmdCode, string attributeName)
    {
        // Each value is zero-padded to the digit count of its Maximum and prefixed by its property
        // name with surrounding underscores removed: Maximum 125400 with da = 300 gives
        // "da000300", and _do becomes "do".
        return cmdCode + string.Concat(Parameters(obj, attributeName).OrderBy(x => x.attr.Index)
            .Select(x => x.name.Trim('_') + x.value.ToString(new string('0', ((uint)x.attr.Maximum).ToString().Length))));
    }

    private static IEnumerable<(string name, NumericAttribute attr, uint value)> Parameters(object obj, string attributeName)
    {
        // Public properties only; an attribute with no Name matches "", and every value is unboxed
        // to uint, so a property of another type would throw.
        return obj.GetType().GetProperties()
            .Select(p => (p, attr: p.GetCustomAttributes<NumericAttribute>().FirstOrDefault(x => (x.Name ?? "") == attributeName)))
            .Where(x => x.attr != null)
            .Select(x => (x.p.Name, x.attr, (uint)x.p.GetValue(obj)!));
    }
}
