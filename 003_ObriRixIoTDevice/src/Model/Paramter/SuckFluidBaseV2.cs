/*
 * Holds the shared parameter set for a multi-channel pipettor aspirate command. Every parameter is
 * an unsigned integer with a Numeric attribute that records its allowed range and a description.
 * The property initializer, not the attribute's Default, sets the value a new instance starts
 * with: DV starts at 6000 although its attribute lists 22350. Subclasses add a command code and
 * their own extra parameter, and each formats these values into its command string. ZH, ZC and ZG
 * share the range 15200 to 33700; ZH starts at the low end and ZC and ZG at the high end.
 */
using ObriRix.IoTDevice.Attributes;

namespace ObriRix.IoTDevice.Model.Paramter
{
    /// <summary>
    /// 吸液指令(多通道加液移液管V2)
    /// 基础模式
    /// </summary>
    public abstract class SuckFluidBaseV2
    {
        /// <summary>
        /// 容器底部几何形状的高度 平底为 0
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 20000 , Descr = "容器底部几何形状的高度 平底为 0 ")]
        public uint ZK { get; set; } = 0;

        /// <summary>
        /// 吸液量ul
        /// </summary>
        [Numeric(Minimum = 0 , Maximum = 125400 , Descr = "吸液量ul")]
        public uint DA { get; set; }

        /// <summary>
        /// 容器底部的部分
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 10000, Descr = "容器底部的部分")]
        public uint GX { get; set; } = 10000;

        /// <summary>
        /// 容器底部的位置
        /// </summary>
        [Numeric(Minimum = 15200, Maximum = 33700, Descr = "容器底部的位置")]
        public uint ZH { get; set; } = 15200;

        /// <summary>
        ///  LLD搜索位置,吸液位置 
        /// </summary>
        [Numeric(Minimum = 15200, Maximum = 33700 , Default =33700 , Descr = "LLD搜索位置,吸液位置")]
        public uint ZC { get; set; } = 33700;

        /// <summary>
        /// 浸入液面高度
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 9999, Descr = "浸入液面高度")]
        public uint ZI { get; set; } = 8;

        /// <summary>
        /// 结束遍历位置
        /// </summary>
        [Numeric(Minimum = 15200, Maximum = 33700 , Default =33700 , Descr = "结束遍历位置")]
        public uint ZG { get; set; } = 33700;

        /// <summary>
        /// 混合体积的增量
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 125400 , Descr = "混合体积的增量")]
        public uint DM { get; set; }

        /// <summary>
        /// 混合循环次数
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 99 , Descr = "混合循环次数")]
        public uint DN { get; set; }

        /// <summary>
        /// 表面进行混合体积的以下步骤
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 20000, Descr = "表面进行混合体积的以下步骤")]
        public uint ZY { get; set; }

        /// <summary>
        /// 排气空气量在吸入过程中首先吸收该空气量
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 125400, Default = 0, Descr = "排气空气量在吸入过程中首先吸收该空气量")]
        public uint DF { get; set; } = 0;

        /// <summary>
        /// 转移空气量
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 9999, Descr = "转移空气量")]
        public uint DG { get; set; } = 20;

        /// <summary>
        /// 吸液前过度吸气量
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 9999, Descr = "过度吸气量")]
        public uint DC { get; set; } = 10;

        /// <summary>
        /// 吸液跟随下降高度
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 20000, Descr = "吸液跟随下降高度")]
        public uint ZD { get; set; } = 1600;

        /// <summary>
        /// 离开高度
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 9999, Default = 280, Descr = "离开高度")]
        public uint ZQ { get; set; } = 280;

        /// <summary>
        /// 吸入后的液体中沉淀时间[1/10秒]
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 999, Descr = "吸入后的液体中沉淀时间[1/10秒]")]
        public uint TO { get; set; } = 1;



        /// <summary>
        /// 防液滴控制（ADC；0=关闭，1=开启）
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 1, Descr = "防液滴控制（ADC；0=关闭，1=开启）")]
        public uint BL { get; set; } = 0;

        /// <summary>
        /// 吸气模式(dj0=简单，dj1=空杯)
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 1, Descr = "吸气模式(dj0=简单，dj1=空杯)")]
        public uint DJ { get; set; } = 0;

        /// <summary>
        /// 堵塞检测
        /// </summary>
        [Numeric(Minimum = 0, Maximum = 1, Descr = "堵塞检测")]
        public uint GQ { get; set; } = 0;

        /// <summary>
        /// 混合流量
        /// </summary>
        [Numeric(Minimum = 20, Maximum = 56000, Default = 22350, Descr = "混合流量")]
        public uint DO { get; set; } = 22350;

        /// <summary>
        /// 吸入速度1，该参数对应于吸入或分配期间的柱塞速度
        /// </summary>
        [Numeric(Minimum = 20, Maximum = 56000, Default = 22350, Descr = "吸入速度1，该参数对应于吸入或分配期间的柱塞速度")]
        public uint DV { get; set; } = 6000;

        /// <summary>
        /// 抽吸或分配后尖端从液体中抽出的速度交换速度[增量/秒]
        /// </summary>
        [Numeric(Minimum = 20, Maximum = 15000, Default = 1000, Descr = "抽吸或分配后尖端从液体中抽出的速度交换速度[增量/秒]")]
        public uint ZU { get; set; } = 1000;

        /// <summary>
        /// 验证格式是否正确
        /// </summary>
        public virtual string CheckValues()
        {
            // Always returns an empty string. SuckFluidByMaV2 declares its own CheckValues that
            // returns List<string>. That method hides this one rather than overriding it, so a
            // call made through a SuckFluidBaseV2 reference still reaches this method and gets the
            // empty string.
            return "";
        }
    }
}
