/*
 * Builds the device text lines for one fluid tank configuration from its integer fields.
 * GetQueryLine sends only the GBge prefix and the two-wide Code. GetCommandLine writes GCge and
 * the Code, then each field's two-letter tag and its value passed through PadLeft. The widths
 * passed to PadLeft match the fields' MaxLength attributes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;
using static ObriRix.Utility.Extensions.StringExtension;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class FluidTankConfig: ConfigValueBase
    {
        public int Code { get; set; }

        [MaxLength(3)]
        public int cb { get; set; }

        [MaxLength(4)]
        public int bg { get; set; }

        [MaxLength(5)]
        public int gx { get; set; }

        [MaxLength(4)]
        public int ce { get; set; }

        [MaxLength(4)]
        public int ie { get; set; }

        [MaxLength(4)]
        public int yq { get; set; }

        [MaxLength(4)]
        public int yr { get; set; }

        [MaxLength(4)]
        public int ch { get; set; }

        [MaxLength(4)]
        public int ci { get; set; }



        public string GetQueryLine()
        {
            return $"GBge{PadLeft(Code, 2)}";
        }

        public string GetCommandLine()
        {
            // Tag order here sets the device field order, so a new field needs its tag, a PadLeft
            // width and a MaxLength added together.
            return $"GCge{PadLeft(Code, 2)}cb{PadLeft(cb, 3)}bg{PadLeft(bg, 4)}gx{PadLeft(gx, 5)}ce{PadLeft(ce, 4)}ie{PadLeft(ie, 4)}yq{PadLeft(yq, 4)}yr{PadLeft(yr, 4)}ch{PadLeft(ch, 4)}ci{PadLeft(ci, 4)}";
        }
    }
}
