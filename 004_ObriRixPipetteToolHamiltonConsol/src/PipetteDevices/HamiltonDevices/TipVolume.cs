/*
 * Each member's value equals the microlitre figure in its name, so casting to int yields that
 * number.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{

    /// <summary>
    /// 移液器TIP头容积
    /// </summary>
    public enum TipVolume
    {
        Vol_10μL = 10,
        Vol_50μL = 50,
        Vol_300μL = 300,
        Vol_1000μL = 1000,
    }
}
