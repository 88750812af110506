/*
 * Three uint fields followed by four byte fields; the default sequential struct layout keeps this
 * order when marshaled.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice
{
    /// <summary>
    /// 初始化CAN配置
    /// </summary>
    public struct VCI_INIT_CONFIG
    {
        public uint AccCode;
        public uint AccMask;
        public uint Baud;
        public byte Filter;
        public byte Timing0;
        public byte Timing1;
        public byte Mode;
    }
}
