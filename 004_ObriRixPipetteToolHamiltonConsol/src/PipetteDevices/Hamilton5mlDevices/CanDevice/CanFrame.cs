using System;
using System.Text;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice
{
    /// <summary>
    /// can 设备发送Frame
    /// </summary>
    public class CanFrame
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        public uint Id { get; set; }
        /// <summary>
        /// 类型
        /// </summary>
        public PackageType Mode { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public byte[] Data { get; set; }
        /// <summary>
        /// STR
        /// </summary>
        public string Str => Data == null ? "" : System.Text.Encoding.ASCII.GetString(Data);
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; } = DateTime.Now;
        /// <summary>
        /// 是否完成
        /// </summary>
        public bool IsFinish { get; set; }
        /// <summary>
        /// 序号
        /// </summary>
        public int Index { get; set; }

    }
}
