/*
 * Two tip shapes with explicit values 0 and 1; CoreTip is the default.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    public enum TipShape
    {
        CoreTip = 0,
        CoreSlimTip = 1,
    }
}
