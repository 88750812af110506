/*
 * Holds three four-digit position values for one platform code, with their ranges given in the
 * Description attributes. GetQueryLine sends GRgo and the two-wide Code. GetCommandLine writes
 * GOgo, the Code, then te, tm and tr, each followed by its value passed through PadLeft with width
 * 4.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using static ObriRix.Utility.Extensions.StringExtension;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class PlatformConfig :ConfigValueBase
    {

        public int Code { get; set; }

        [MaxLength(4)]
        [Description("等待位置,执行指令完成后等待位 min:0 max:2800")]
        public int Te { get; set; }

        [MaxLength(4)]
        [Description("取tip头的位置，精度0.1mm；在此位置处，ZEUS开始取tip头的动作，并从此位置后开始判断tip是否取到；此位置至少要在tip头上5mm min:0 max:1800")]
        public int Tm { get; set; }

        [MaxLength(4)]
        [Description("丢弃tip头的位置,精度0.1mm,此位置建议设置较低避免tip头内液体溅落到仪器平台上 min:0 max:2800")]
        public int Tr { get; set; }




        public string GetQueryLine()
        {
            return $"GRgo{PadLeft(Code, 2)}";
        }

        public string GetCommandLine()
        {
            return $"GOgo{PadLeft(Code, 2)}te{PadLeft(Te, 4)}tm{PadLeft(Tm, 4)}tr{PadLeft(Tr, 4)}";
        }
    }
}
