/*
 * Package kinds with explicit values 0, 1 and 2; default(PackageType) is Data, the zero member.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice
{
    /// <summary>
    /// 数据包类型
    /// </summary>
    public enum PackageType
    {
        /// <summary>
        /// 文本数据
        /// </summary>
        Data = 0,
        Remote = 1,
        Kick = 2,
    }
}
