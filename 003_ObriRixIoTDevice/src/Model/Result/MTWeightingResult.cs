/*
 * Carries one balance reading: whether it is stable, plus a weight and a unit. Both are nullable,
 * so either one can be left empty. The constructor copies the three values as given.
 */
using ObriRix.IoTDevice.Enums.MettlerToledo;

namespace ObriRix.IoTDevice.Model.Result
{
    public class MTWeightingResult
    {
        public MTWeightingResult()
        { }

        public MTWeightingResult(bool isSteady, double? weight, WeightUnit? unit)
        {
            IsSteady = isSteady;
            Weight = weight;
            Unit = unit;
        }

        /// <summary>
        /// 表示天平读数表示的称重值是否达到稳定状态
        /// </summary>
        public bool IsSteady { get; set; }
        /// <summary>
        /// 重量值
        /// </summary>
        public double? Weight { get; set; }
        /// <summary>
        /// 称重单位
        /// </summary>
        public WeightUnit? Unit { get; set; }
    }
}
