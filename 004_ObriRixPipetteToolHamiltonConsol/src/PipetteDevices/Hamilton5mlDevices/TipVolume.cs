namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
{

    /// <summary>
    /// 移液器TIP头容积
    /// </summary>
    public enum TipVolume
    {
        /// <summary>
        /// 5000μL
        /// </summary>
        Vol_5000μl = 5000,
    }
}
