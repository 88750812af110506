/*
 * Builds the "ME" aspirate command. Compared with MA, it also writes zg, zq and dj, and it sends
 * the pressure sensitivity PS in place of CS. Every value is zero-padded to a fixed width.
 */
using ObriRix.IoTDevice.Attributes;

namespace ObriRix.IoTDevice.Model.Paramter
{
    /// <summary>
    /// ME_吸液指令(多通道加液移液管V2) - 所有容器的通用模式
    /// </summary>
    public class SuckFluidByMeV2 : SuckFluidBaseV2
    {
        public SuckFluidByMeV2() { }
        public SuckFluidByMeV2(uint da) : base()
        {
            DA = da;
        }
        /// <summary>
        /// 命令代码
        /// </summary>
        public string CmdCode => "ME";
        /// <summary>
        /// 压力探测灵敏度
        /// </summary>
        [Numeric(Minimum = 1, Maximum = 4, Default = 3, Descr = "pLLD灵敏度(压力探测灵敏度)")]
        public uint PS { get; set; } = 1;

        /// <summary>
        /// 获取命令行
        /// </summary>
        public string GetCommandLine()
        {
            var cmdline = $"MEda{DA:000000}dc{DC:0000}zd{ZD:00000}zk{ZK:00000}gx{GX:00000}zh{ZH:00000}zc{ZC:00000}zi{ZI:0000}zg{ZG:00000}df{DF:000000}";
            cmdline += $"dg{DG:0000}zq{ZQ:0000}to{TO:000}dj{DJ:0}bl{BL:0}gq{GQ:0}ps{PS:0}dm{DM:000000}dn{DN:00}zy{ZY:00000}do{DO:00000}dv{DV:00000}zu{ZU:00000}";
            return cmdline;
        }
    }
}
