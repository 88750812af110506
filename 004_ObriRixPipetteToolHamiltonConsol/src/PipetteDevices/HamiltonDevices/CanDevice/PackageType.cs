/*
 * Explicit values 0, 1 and 2; an uninitialized PackageType field reads as Data.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice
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
