using System.ComponentModel;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    /// <summary>
    /// 移液器查询参数类型值
    /// </summary>
    public enum QueryParameter
    {
        /// <summary>
        /// 查询Tip头的状态（有无Tip头）
        /// </summary>
        [Description("查询Tip头的状态（有无Tip头）")]
        RT,
        /// <summary>
        /// 查询Z轴高度
        /// </summary>
        [Description("查询Z轴高度位置")]
        RZ,
        /// <summary>
        /// 查询设备状态
        /// </summary>
        [Description("查询设备初始化状态")]
        QW,
        /// <summary>
        /// 查询最后一个故障名称
        /// </summary>
        [Description("查询最后一个故障名称")]
        VP,
        /// <summary>
        /// 查询设备信息（部件号/版本号/序列号）
        /// </summary>
        [Description("查询部件号/版本号/序列号")]
        QT,
    }
}
