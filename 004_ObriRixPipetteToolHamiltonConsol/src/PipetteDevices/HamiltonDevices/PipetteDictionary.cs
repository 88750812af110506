/*
 * Builds two fixed lookup tables for the Hamilton pipette console: the catalogue of tip types the
 * console can pick from, and a map from numeric device error codes to Chinese messages for
 * display. Neither method keeps state. Each call builds new collections, so callers can change
 * what they get without affecting later calls.
 */
using ObriRix.ControlDevices;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    public class PipetteDictionary
    {
        /// <summary>
        /// Returns ten entries with codes 0 to 9. Each volume appears as a pair: the even code is
        /// unfiltered and the odd code is filtered, and both have the same curve values. Shape and
        /// IsConductive are not set here, so they take TipType's defaults (CoreTip, true). Each
        /// CurvePoint is its own array of eight ascending values.
        /// </summary>
        public IList<TipType> LoadTipTypeList()
        {
            IList<TipType> list = new List<TipType>();
            list.Add(new TipType { Code = 0, Volume = TipVolume.Vol_10μL, IsFiltered = false, CurvePoint = new uint[] { 5, 10, 20, 30, 40, 60, 80, 100 } });
            list.Add(new TipType { Code = 1, Volume = TipVolume.Vol_10μL, IsFiltered = true, CurvePoint = new uint[] { 5, 10, 20, 30, 40, 60, 80, 100 } });

            list.Add(new TipType { Code = 2, Volume = TipVolume.Vol_50μL, IsFiltered = false, CurvePoint = new uint[] { 5, 10, 20, 50, 100, 200, 300, 500 } });
            list.Add(new TipType { Code = 3, Volume = TipVolume.Vol_50μL, IsFiltered = true, CurvePoint = new uint[] { 5, 10, 20, 50, 100, 200, 300, 500 } });


            list.Add(new TipType { Code = 4, Volume = TipVolume.Vol_300μL, IsFiltered = false, CurvePoint = new uint[] { 50, 100, 250, 500, 750, 1250, 2000, 3000 } });
            list.Add(new TipType { Code = 5, Volume = TipVolume.Vol_300μL, IsFiltered = true, CurvePoint = new uint[] { 50, 100, 250, 500, 750, 1250, 2000, 3000 } });

            list.Add(new TipType { Code = 6, Volume = TipVolume.Vol_1000μL, IsFiltered = false, CurvePoint = new uint[] { 100, 200, 500, 1000, 2000, 5000, 7500, 10000 } });
            list.Add(new TipType { Code = 7, Volume = TipVolume.Vol_1000μL, IsFiltered = true, CurvePoint = new uint[] { 100, 200, 500, 1000, 2000, 5000, 7500, 10000 } });


            // Codes 8 and 9 match codes 4 and 5 (300 µL, same curve) except for the CoreSlimTip
            // shape. A volume code alone does not identify a tip, so look tips up by Code.
            list.Add(new TipType { Code = 8, Volume = TipVolume.Vol_300μL, IsFiltered = false, Shape=TipShape.CoreSlimTip, CurvePoint = new uint[] { 50, 100, 250, 500, 750, 1250, 2000, 3000 } });
            list.Add(new TipType { Code = 9, Volume = TipVolume.Vol_300μL, IsFiltered = true, Shape = TipShape.CoreSlimTip, CurvePoint = new uint[] { 50, 100, 250, 500, 750, 1250, 2000, 3000 } });
            return list;
        }
        /// <summary>
        /// Keys are not contiguous (for example nothing between 0 and 20, or 40 and 50), and 0
        /// means success. Reading an unlisted code with the indexer throws KeyNotFoundException,
        /// while TryGetValue returns false. The initializer calls Add, so adding a duplicate key
        /// throws ArgumentException as soon as the dictionary is built.
        /// </summary>
        public IDictionary<int, string> LoadErrorInfoDictionary()
        {
            return new Dictionary<int, string>()
            {
                {0,"执行成功" },
                {20,"硬件问题，请联系Hamilton" },
                {30,"未知命令，请参考命令表" },
                {31,"未知参数，请参考命令表" },
                {32,"发送的参数值超出预定范围，请参考命令表" },
                {35,"电源电压超出运行范围,请确保电源电压是48V+-5%" },
                {36,"关闭紧急停止" },
                {38,"空液体类型" },
                {39,"液体类型写保护" },
                {40,"一次只能发送一个命令" },
                {50,"Z轴初始化失败,硬件问题，请联系Hamilton" },
                {51,"请初始化泵驱动" },
                {52,"泵驱动初始化失败,硬件问题，请联系Hamilton" },
                {53,"tip 头容量不够，无法吸入ai 值得液体，改变ai值或更改tip 头" },
                {54,"达到泵的最大值" },
                {55,"吸液体积校验失败，吸液量不满足当前Tip头的最小值" },
                {56,"选择的液体类型要求用导电tip 头，请确认液体类型和tip 头类型编号一致" },
                {57,"确定液体类型一致和tip 头类型编号" },
                {60,"ZI初始化失败，硬件未工作，请联系Hamilton" },
                {61,"Z轴驱动初始化失败" },
                {62,"Z 轴驱动移动错误 硬件未工作，请联系Hamilton" },
                {63,"移动碰触到试管底部" },
                {64,"Z 轴，驱动达不到gy(要移动到的位置) 值，请检查参数" },
                {65,"Z 轴，驱动达不到te 值，请检查参数" },
                {66,"Z 轴，驱动达不到ce 值，请检查参数" },
                {67,"Z 轴，驱动达不到cf 值，请检查参数" },
                {68,"Z 轴，驱动达不到zp 值，请检查参数" },
                {69,"Z 轴，驱动达不到tr 值，请检查参数" },
                {70,"在zp 和ce 两个值之间未检测到液面，请检查参数设置" },
                {71,"液体不足" },
                {72,"压力传感器自动校准失效,硬件未工作，请联系Hamilton" },
                {74,"提前检测到液面" },
                {75,"未取到tip 头" },
                {76,"tip 头已经取到" },
                {80,"吸液过程中检测到堵塞" },
                {81,"吸液过程中检测到吸空" },
                {82,"吸液过程中检测到气泡" },
                {83,"分配过程中检测到堵塞" },
                {84,"分配过程中检测到气泡" },
                {85,"未与数字电平通信上，硬件问题，请联系Hamilton" }
            };
        }
    }
}
