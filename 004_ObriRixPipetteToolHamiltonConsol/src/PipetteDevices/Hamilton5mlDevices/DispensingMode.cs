/*
 * Explicit values 0 to 3 keep each mode's number fixed if members are reordered.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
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
