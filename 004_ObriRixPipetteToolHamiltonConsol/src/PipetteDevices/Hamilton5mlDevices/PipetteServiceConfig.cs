namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
{
    /// <summary>
    /// 移液枪服务配置：一个CAN适配器及其总线上的移液枪ID
    /// </summary>
    public class PipetteServiceConfig
    {
        public string Name { get; set; }

        /// <summary>
        /// CAN适配器索引
        /// </summary>
        public uint DeviceIndex { get; set; }

        /// <summary>
        /// CAN适配器序列号
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 移液枪CAN ID列表
        /// </summary>
        public IList<uint> IdList { get; set; }

        /// <summary>
        /// 指令应答超时
        /// </summary>
        public TimeSpan Timeout { get; set; }
    }
}
