/*
 * Metadata that can be attached several times to a field or property to describe one device
 * parameter: its code, its allowed range, a default value, a text length and an index. The
 * attribute stores these values and checks none of them itself.
 */
namespace ObriRix.IoTDevice.Attributes
{
    /// <summary>
    /// Hamilton 服务参数
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class HamiltonParamAttribute : Attribute
    {
        /// <summary>
        /// 代码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 最小值
        /// </summary>
        public double Minimum { get; set; }
        /// <summary>
        /// 最大值
        /// </summary>
        public double Maximum { get; set; }

        /// <summary>
        /// 默认值
        /// </summary>
        public double Default { get; set; }

        /// <summary>
        /// 字符长度
        /// </summary>
        public int Len { get; set; }

        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// There are no constructor arguments, so every value is set through named property
        /// assignments where the attribute is applied.
        /// </summary>
        public HamiltonParamAttribute()
        {

        }

    }


}
