namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    /// <summary>
    /// 压力校准曲线项
    /// </summary>
    public class CalibrationCurveItem
    {
        /// <summary>
        /// 显示标签
        /// </summary>
        public string Label
        {
            get
            {
                return $"{Name}({Volume})";
            }
        }
        
        /// <summary>
        /// 液体名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 曲线类型
        /// </summary>
        public CurveType CurveType { get; set; }

        /// <summary>
        /// 输液量
        /// </summary>
        public int Volume { get; set; } 
        /// <summary>
        /// 压力
        /// </summary>
        public int Value { get; set; }
        /// <summary>
        /// 点数
        /// </summary>
        public int PointNum { get; set; } = 1;
        /// <summary>
        /// 压力值
        /// </summary>
        public int OtherValue { get; set; }
    }
}
