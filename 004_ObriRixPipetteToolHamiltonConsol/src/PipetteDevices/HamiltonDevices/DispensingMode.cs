/*
 * Explicit values 0 to 3 let each mode be sent or stored as a stable number.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    /// <summary>
    /// 设置排液模式
    /// </summary>
    public enum DispensingMode
    {
        JetEmpty = 0,
        JetPart = 1,
        SurfaceEmpty = 2,
        SurfacePart = 3,
    }
}
