/*
 * Sequential struct of three uint and four byte fields; the field order is the marshaled order, so
 * it must stay as declared.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice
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
