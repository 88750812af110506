/*
 * Holds the dispense parameters that derived command objects share, each a Z position, depth,
 * volume, speed or time stored as an unsigned integer. Every property carries two NumericAttribute
 * entries, one named "MH" and one named "ML", each with its own minimum, maximum, default, index
 * and description, so one property can be described for either command. Derived classes read these
 * attributes through reflection: CheckValues compares each current value with the chosen entry's
 * range, and GetCommandLine turns the values into one command string. Starting values come from
 * the property initializers, not from the attributes' Default, so zu starts at 10000 and dr at
 * 600. Properties without an initializer, such as ze, zk and gx, start at 0.
 */
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

/// <summary>
/// 液体吐液公共参数
/// </summary>
public abstract class DrainageFluidBase
{
	/// <summary>
	/// ctor
	/// </summary>
	protected DrainageFluidBase()
	{
	}

	/// <summary>
	/// 液面以下的浸入深度
	/// </summary>
	[NumericAttribute(Minimum = 0, Maximum = 20000, Default = 0, Name = "MH", Index = 5, Descr = "此参数根据所提供的步骤数定义下面的液体")]
	[NumericAttribute(Minimum = 0, Maximum = 20000, Default = 0, Name = "ML", Index = 3, Descr = "此参数根据所提供的步骤数定义下面的液体")]
	public uint ze { get; set; }

	/// <summary>
	/// z形偏移 Miki Low
	/// </summary>
	[NumericAttribute(Minimum = 0, Maximum = 20000, Default = 0, Name = "MH", Index = 6, Descr = "容器底部的高度，从“zh”[增量]测量")]
	[NumericAttribute(Minimum = 0, Maximum = 20000, Default = 0, Name = "ML", Index = 4, Descr = "容器底部的高度，从“zh”[增量]测量")]
	public uint zk { get; set; }

	/// <summary>
	/// 容器底部几何形状
	/// </summary>
	[NumericAttribute(Minimum = 0, Maximum = 10000, Default = 0, Name = "MH", Index = 7, Descr = "容器底部部分此参数描述了管底部的几何形状")]
	[NumericAttribute(Minimum = 0, Maximum = 10000, Default = 0, Name = "ML", Index = 5, Descr = "容器底部部分此参数描述了管底部的几何形状")]
	public uint gx { get; set; }

	/// <summary>
	/// Z轴分配位置 Miki/Low
	/// </summary>
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "MH", Index = 3, Descr = "分配位置Z驱动器")]
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "ML", Index = 1, Descr = "分配位置Z驱动器")]
	public uint za { get; set; } = 33700;

	/// <summary>
	/// 液面位置
	/// </summary>
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "MH", Index = 4, Descr = "液体出现的绝对位置")]
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "ML", Index = 2, Descr = "液体出现的绝对位置")]
	public uint zb { get; set; } = 33700;

	/// <summary>
	/// 底部Z轴坐标 Miki/Low
	/// </summary>
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 15200, Name = "MH", Index = 8, Descr = "此参数定义了容器底部的z形位置")]
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "ML", Index = 6, Descr = "此参数定义了容器底部的z形位置")]
	public uint zh { get; set; } = 15200;

	/// <summary>
	/// 结束遍历位置 Miki/Low
	/// </summary>
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "MH", Index = 9, Descr = "结束遍历位置")]
	[NumericAttribute(Minimum = 15200, Maximum = 33700, Default = 33700, Name = "ML", Index = 7, Descr = "结束遍历位置")]
	public uint zg { get; set; } = 33700;

	/// <summary>
	/// 运输空气量
	/// </summary>
	[NumericAttribute(Minimum = 0, Maximum = 9999, Default = 0, Name = "MH", Index = 10, Descr = "运输空气量[增量]")]
	[NumericAttribute(Minimum = 0, Maximum = 9999, Default = 0, Name = "ML", Index = 8, Descr = "运输空气量[增量]")]
	public uint dg { get; set; }


	/// <summary>
	/// 吸入后的液体中沉淀时间[1/10秒]
	/// </summary>
	[NumericAttribute(Minimum = 0, Maximum = 999, Default = 0, Name = "MH", Index = 11, Descr = "吸入后在液体中停留的时间[1/10秒]")]
	[NumericAttribute(Minimum = 0, Maximum = 999, Default = 0, Name = "ML", Index = 9, Descr = "吸入后在液体中停留的时间[1/10秒]")]
	public uint to { get; set; }

	/// <summary>
	/// 分液速度
	/// </summary>
	[NumericAttribute(Minimum = 20, Maximum = 56000, Default = 22350, Name = "MH", Index = 20, Descr = "分液速度，流量，【增加量/秒】")]
	[NumericAttribute(Minimum = 20, Maximum = 56000, Default = 22350, Name = "ML", Index = 10, Descr = "分液速度，流量，【增加量/秒】")]
	public uint dv { get; set; } = 22350;

	/// <summary>
	/// 停止流量 
	/// </summary>
	[NumericAttribute(Minimum = 0, Maximum = 56000, Default = 5600, Name = "MH", Index = 21, Descr = "停止流量停止分配的柱塞的分配速度")]
	[NumericAttribute(Minimum = 0, Maximum = 56000, Default = 5600, Name = "ML", Index = 11, Descr = "停止流量停止分配的柱塞的分配速度")]
	public uint du { get; set; } = 5600;

	/// <summary>
	/// 加速分配馈线 
	/// </summary>
	[NumericAttribute(Minimum = 5, Maximum = 600, Default = 400, Name = "MH", Index = 22, Descr = "加速分配驱动器[1000增量/秒2]")]
	[NumericAttribute(Minimum = 5, Maximum = 600, Default = 400, Name = "ML", Index = 12, Descr = "加速分配驱动器[1000增量/秒2]")]
	public uint dr { get; set; } = 600;

	/// <summary>
	/// Z轴上升速度
	/// </summary>
	[NumericAttribute(Minimum = 20, Maximum = 15000, Default = 1000, Name = "MH", Index = 23, Descr = "抽吸或分配后尖端从液体中抽出的速度交换速度[增量/秒]")]
	[NumericAttribute(Minimum = 20, Maximum = 15000, Default = 1000, Name = "ML", Index = 13, Descr = "抽吸或分配后尖端从液体中抽出的速度交换速度[增量/秒]")]
	public uint zu { get; set; } = 10000;

	/// <summary>
	/// 返回检验参数是否合法的结果
	/// </summary>
	/// <returns></returns>
	public virtual string CheckValues()
	{
		// An empty string is the no-problem result. The override in DrainageFluidByMl joins its
		// failure messages into one string, which is also empty when nothing fails, so any
		// non-empty text is a list of errors.
		return "";
	}

	/// <summary>
	/// 获取指令代码
	/// </summary>
	/// <returns></returns>
	public abstract string GetCommandLine();
}
