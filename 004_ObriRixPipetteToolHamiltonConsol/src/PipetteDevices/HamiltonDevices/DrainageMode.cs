/*
 * Same four members and values as DispensingMode, so values convert one-to-one by casting.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    /// <summary>
    /// 设置排液模式
    /// </summary>
    public enum DrainageMode
    {
        JetEmpty = 0,
        JetPart = 1,
        SurfaceEmpty = 2,
        SurfacePart = 3,
    }
}
