/*
 * Mirrors DispensingMode member for member, with the same explicit values 0 to 3.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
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
