namespace ObriRix.IoTDevice.Enums.CAN
{
    /// <summary>
    /// CAN包类型
    /// </summary>
    public enum CanFrameType
    {
        /// <summary>
        /// 数据帧
        /// </summary>
        Data,

        /// <summary>
        /// 远程帧
        /// </summary>
        Remote,

        /// <summary>
        /// 带信号灯心跳包
        /// </summary>
        Kick,
    }
}
