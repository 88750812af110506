/*
 * Holds the console's pipette settings: the tip type code, the Z detection distance and the tip
 * install and uninstall platform codes. It also holds separate suck and dispense parameter
 * objects, and the dispense one is created with IsFixedProbe turned off.
 */
using System.ComponentModel;
using ObriRix.Entities;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    /// <summary>
    /// Each new instance starts with its own parameter objects, so the suck and dispense settings
    /// can be edited independently.
    /// </summary>
    public class ConsoleConfig:NotifierBase
    {
        /// <summary>
        /// Tip头类型编码
        /// </summary>
        [Description("Tip头类型,见移液枪手册")]

        public uint TipTypeCode { get; set; } = 7;//设置Tip头类型为 7
        /// <summary>
        /// Z轴探测距离 单位100um
        /// </summary>
        public uint ZDistanceValue { get; set; } = 900;
        /// <summary>
        /// 安装平台编码
        /// </summary>
        public uint TipInstallPlatformCode { get; set; } = 0;
        /// <summary>
        /// 卸载平台编码
        /// </summary>
        public uint TipUninstallPlatformCode { get; set; } = 0;

        /// <summary>
        /// 吸液参数配置
        /// </summary>
        public SuckDrainageFluidConfig SuckFluidConfig { get; set; } = new SuckDrainageFluidConfig();

        /// <summary>
        /// 分液参数配置
        /// </summary>
        public SuckDrainageFluidConfig DrainageFluidConfig { get; set; } = new SuckDrainageFluidConfig()
        {
            IsFixedProbe = false
        };

    }


    /// <summary>
    /// Plain key, tag and description triple with no behaviour of its own.
    /// </summary>
    public class DescrInfo
    {
        public string Key { get; set; }
        public string Tag { get; set; }
        public string Descr { get; set; }
    }
}
