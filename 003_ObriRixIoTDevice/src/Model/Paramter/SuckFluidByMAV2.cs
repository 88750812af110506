/*
 * Builds the "MA" aspirate command. GetCommandLine writes each parameter as a lowercase two-letter
 * key followed by its zero-padded value, and it includes the CS sensitivity that only this mode
 * carries. CheckValues uses reflection to check every public property against the range in its
 * Numeric attribute.
 */
using ObriRix.IoTDevice.Attributes;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObriRix.IoTDevice.Model.Paramter
{
    /// <summary>
    /// MA_吸液指令(多通道加液移液管V2) - 所有容器的通用模式
    /// </summary>
    public class SuckFluidByMaV2 : SuckFluidBaseV2
    {
        public SuckFluidByMaV2() { }

        public SuckFluidByMaV2(uint da)
        {
            DA = da;
        }
        /// <summary>
        /// 命令代码
        /// </summary>
        public string CmdCode => "MA";
        /// <summary>
        /// 获取命令行
        /// </summary>
        public string GetCommandLine()
        {
            // Each custom format pads to a fixed width, so DA = 50 becomes "da000050". A value
            // wider than its format is written in full and not cut, which shifts every later
            // field.
            var cmdline = $"MAda{DA:000000}dc{DC:0000}zd{ZD:00000}zk{ZK:00000}gx{GX:00000}zh{ZH:00000}zc{ZC:00000}zi{ZI:0000}df{DF:000000}";
            cmdline += $"dg{DG:0000}to{TO:000}bl{BL:0}gq{GQ:0}cs{CS:0}dm{DM:000000}dn{DN:00}zy{ZY:00000}do{DO:00000}dv{DV:00000}zu{ZU:00000}";
            return cmdline;
        }
        /// <summary>
        /// CLLD灵敏度
        /// </summary>
        [Numeric(Minimum = 1, Maximum = 4, Default = 3, Descr = "CLLD灵敏度")]
        public uint CS { get; set; } = 1;

        /// <summary>
        /// 验证格式是否正确
        /// </summary>
        public virtual List<string> CheckValues()
        {
            var results = new List<string>();
            var ptype = GetType();
            var pros = ptype.GetProperties();
            foreach (PropertyInfo p in pros)
            {
                if (p.Name == nameof(CmdCode))
                {
                    continue;
                }
                // CmdCode is skipped before this line because the text "MA" would make
                // double.Parse throw. Every other property is a uint, so its text always parses.
                var curvalue = double.Parse(p.GetValue(this).ToString());
                // Only a Numeric attribute whose Name is "MG" or empty is used. A property without
                // one is never range-checked.
                var cm = p.GetCustomAttributes(false)
                    .OfType<NumericAttribute>().FirstOrDefault(x => x.Name == "MG" || string.IsNullOrEmpty(x.Name));
                if (cm != null)
                    if (curvalue < cm.Minimum || curvalue > cm.Maximum)
                        results.Add($"{p.Name} 参数有误，当前值为：{curvalue} ，值应在 [{cm.Minimum} - {cm.Maximum}] 范围内。属性释义：[{cm.Descr}]");
            }
            return results;
        }
    }
}
