/*
 * Settings holder derived from NotifierBase, with defaults of Volume 1000, FluidCode 2, tank and
 * platform codes 0, PositionValue 920 and fixed probe on. Its auto-properties raise no change
 * notification when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObriRix.Entities;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class SuckDrainageFluidConfig : NotifierBase
    {

        public uint Volume { get; set; } = 1000;

        public uint FluidCode { get; set; } = 2;

        public uint FluidTankCode { get; set; } = 0;

        public uint PlatformCode { get; set; } = 0;
        /// <summary>
        /// 精度0.1mm min:0 max:2800
        /// </summary>
        public uint PositionValue { get; set; } = 920;

        /// <summary>
        ///  1:固定探针模式 0:不固定探针模式
        /// </summary>
        public bool IsFixedProbe { get; set; } = true;
    }
}
