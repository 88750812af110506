/*
 * Describes one kind of pipette tip: its code, nominal volume, shape (CoreTip unless set), filter
 * flag, conductive flag (true unless set) and eight curve points. Descr builds a readable label
 * from the volume, shape and filter flag.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    public class TipType
    {
        public uint Code { get; set; }
        public TipVolume Volume { get; set; }
        public TipShape Shape { get; set; } = TipShape.CoreTip;

        public bool IsFiltered { get; set; }
        public bool IsConductive { get; set; } = true;

        public uint[] CurvePoint { get; set; }

        private string _descr;
        public string Descr { get => GetDescr(); set => _descr = value; }

        private string GetDescr()
        {
            // The number comes from the enum's integer value, not its name, so the label is only
            // as correct as the numbering of the TipVolume members.
            var volumeStr = ((int)Volume).ToString() + "μL";
            var shapeStr = Shape.ToString();
            var filtered = IsFiltered ? "有滤芯" : "无滤芯";
            return $"{volumeStr} / {shapeStr} / {filtered}";
        }
    }
}
