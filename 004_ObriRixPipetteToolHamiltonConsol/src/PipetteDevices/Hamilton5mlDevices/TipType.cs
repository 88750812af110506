/*
 * A 5ml tip type: numeric code, tip volume and whether the tip is filtered.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
{
    /// <summary>
    /// 5ml Tip头类型
    /// </summary>
    public class TipType
    {
        public uint Code { get; set; }
        public TipVolume Volume { get; set; }
        public bool IsFiltered { get; set; }
    }
}
