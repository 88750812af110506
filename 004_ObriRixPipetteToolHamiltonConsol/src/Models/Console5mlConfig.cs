using ObriRix.Entities;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class Console5mlConfig : NotifierBase
    {
        /// <summary>
        /// Z轴探测距离 单位100um
        /// </summary>
        public uint ZDistanceValue { get; set; } = 2300;

        /// <summary>
        /// 拾取TIP头配置
        /// </summary>
        public PickDiscardTip PickTipEntity { get; set; } = new PickDiscardTip();

        /// <summary>
        /// 弃枪头配置
        /// </summary>
        public PickDiscardTip DiscardTipEntity { get; set; } = new PickDiscardTip();

        /// <summary>
        /// 吸液参数配置
        /// </summary>
        public SuckDrainageFluid5mlConfig SuckFluidConfig { get; set; } = new SuckDrainageFluid5mlConfig();

        /// <summary>
        /// 分液参数配置
        /// </summary>
        public SuckDrainageFluid5mlConfig DrainageFluidConfig { get; set; } = new SuckDrainageFluid5mlConfig();
    }

    /// <summary>
    /// 拾取弃TIP头实体类
    /// </summary>
    public class PickDiscardTip : NotifierBase
    {
        /// <summary>
        /// Tip头拾取 探测结束位置  范围15100..33700
        /// </summary>
        public uint za { get; set; } = 30000;
        public string za_desc { get; } = "Tip头拾取 探测结束位置  范围15100..33700";
        /// <summary>
        /// Tip头拾取 探测开始位置  范围15100..33700
        /// </summary>
        public uint zb { get; set; } = 33700;
        public string zb_desc { get; } = "Tip头拾取 探测开始位置  范围15100..33700";
        /// <summary>
        /// Tip拾取结束 停止位置  范围15100..33700
        /// </summary>
        public uint zg { get; set; } = 33700;
        public string zg_desc { get; } = "Tip拾取结束 停止位置  范围15100..33700";
    }
    /// <summary>
    /// 吸分液配置参数
    /// </summary>
    public class SuckDrainageFluid5mlConfig : NotifierBase
    {
        /// <summary>
        /// da 液量
        /// </summary>
        public uint da { get; set; }
        public string da_desc { get; } = "液量";

        /// <summary>
        /// 吸分液高度
        /// </summary>
        public uint height { get; set; } = 33700;
        public string height_desc { get; } = "吸分液高度";
        /// <summary>
        /// 终止高度
        /// </summary>
        public uint BottomHeight { get; set; } = 15200;
        

        /// <summary>
        /// 吸液速度
        /// </summary>
        public uint speed { get; set; } = 20000;
        public string speed_desc { get; } = "吸液速度";

        /// <summary>
        /// 吸液类型
        /// </summary>
        public int SuckType { get; set; } = 3;

        /// <summary>
        /// 吸液(方式2)
        /// </summary>
        public SuckFluidByMe SuckFluidByMe { get; set; } = new SuckFluidByMe();
        /// <summary>
        /// 吸液(方式3)
        /// </summary>
        public SuckFluidByMa SuckFluidByMa { get; set; } = new SuckFluidByMa();
        /// <summary>
        /// 吸液(方式1)
        /// </summary>
        public SuckFluidByMg SuckFluidByMg { get; set; } = new SuckFluidByMg();

        /// <summary>
        /// 分液类型
        /// </summary>
        public int DrainageType { get; set; } = 1;

        /// <summary>
        /// 一吸多分 分液(方式2)
        /// </summary>
        public DrainageFluidByMh DrainageFluidByMh { get; set; } = new DrainageFluidByMh();
        /// <summary>
        /// 一吸一排 分液(方式1)
        /// </summary>
        public DrainageFluidByMl DrainageFluidByMl { get; set; } = new DrainageFluidByMl();
    }
}
