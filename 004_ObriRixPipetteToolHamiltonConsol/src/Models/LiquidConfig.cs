/*
 * Holds one liquid class parameter set and converts it to and from the device text format. Each
 * field's StringLength attribute carries two numbers: MinimumLength acts as an ordering index and
 * MaximumLength as the padded width. GetCommandLine uses reflection to write the fields in index
 * order. SetValue reads a reply back in the same order, so the two methods must change together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using static ObriRix.Utility.Extensions.StringExtension;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class LiquidConfig : ConfigValueBase
    {
        #region filter1



        /// <summary>
        /// Code (index 1) and Filtered (index 2) are excluded by the index filter in GetCommandLine
        /// and written separately. The value fields use indices 3 to 22.
        /// </summary>
        [StringLength(2, MinimumLength = 1)]
        public int Code { get; set; }

        [MaxLength(1)]
        [StringLength(1, MinimumLength = 2)]
        public int Filtered { get; set; }
        #endregion
        #region suck2param prev12ParmCatgory
        [MaxLength(1)]
        [StringLength(1, MinimumLength = 3)]
        public int SuckMode { get; set; }

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 4)]
        public int SuckSpeed { get; set; }//单位：0.1微升/秒


        [MaxLength(4)]
        [StringLength(4, MinimumLength = 5)]
        public int SuckMoreVolume { get; set; }////下限0.1微升

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 6)]
        public int SuckMoveAirVolume { get; set; }

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 7)]
        public int ClearAirVolume { get; set; }

        [MaxLength(4)]
        [StringLength(4, MinimumLength = 8)]
        public int MoveSpeed { get; set; }

        [MaxLength(3)]
        [StringLength(3, MinimumLength = 9)]
        public int SuckKeepTime { get; set; }

        [MaxLength(1)]
        [StringLength(1, MinimumLength = 10)]
        public int LiquidExplorationMode { get; set; }

        [MaxLength(1)]
        [StringLength(1, MinimumLength = 11)]
        public int Clld { get; set; }

        [MaxLength(1)]
        [StringLength(1, MinimumLength = 12)]
        public int Plld { get; set; }

        [MaxLength(1)]
        [StringLength(1, MinimumLength = 13)]
        public int DripProof { get; set; }

        [MaxLength(1)]
        [StringLength(1, MinimumLength = 14)]
        public int DrainageMode { get; set; }

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 15)]
        public int DrainageSpeed { get; set; }

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 16)]
        public int DrainageStopSpeed { get; set; }//,小于发送速度


        [MaxLength(3)]
        [StringLength(3, MinimumLength = 17)]
        public int DrainageStopAirVol { get; set; }

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 18)]
        public int TransportVolume { get; set; }

        [MaxLength(3)]
        [StringLength(3, MinimumLength = 19)]
        public int Acceleration { get; set; }//加速度CF

        [MaxLength(4)]
        [StringLength(4, MinimumLength = 20)]
        public int SwapSpeed { get; set; }

        [MaxLength(3)]
        [StringLength(3, MinimumLength = 21)]
        public int DrainageKeepTime { get; set; }

        [MaxLength(5)]
        [StringLength(5, MinimumLength = 22)]
        public int FlowRateTransportVolume { get; set; }
        #endregion


        /// <summary>
        /// Fills the twenty-one value properties and returns true. It returns false when too few
        /// parts arrive or when int.Parse throws; the exception is swallowed, and properties
        /// assigned before the failure keep their new values.
        /// </summary>
        public override bool SetValue(string arg)
        {
            try
            {
                // Splitting on both spaces and uu turns a string like GLlq05uu1 2 300 into GLlq05,
                // 1, 2, 300 and so on.
                var parts = arg.Split(new string[] { " ", "uu" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (parts.Count > 20)
                {
                    // Drops the leading prefix-and-code part, so parts[0] is Filtered; Code is never
                    // read back from the reply.
                    parts.RemoveAt(0);
                    Filtered = int.Parse(parts[0]);
                    SuckMode = int.Parse(parts[1]);
                    SuckSpeed = int.Parse(parts[2]);
                    SuckMoreVolume = int.Parse(parts[3]);
                    SuckMoveAirVolume = int.Parse(parts[4]);
                    ClearAirVolume = int.Parse(parts[5]);
                    MoveSpeed = int.Parse(parts[6]);
                    SuckKeepTime = int.Parse(parts[7]);
                    LiquidExplorationMode = int.Parse(parts[8]);
                    Clld = int.Parse(parts[9]);
                    Plld = int.Parse(parts[10]);
                    DripProof = int.Parse(parts[11]);
                    DrainageMode = int.Parse(parts[12]);
                    DrainageSpeed = int.Parse(parts[13]);
                    DrainageStopSpeed = int.Parse(parts[14]);
                    DrainageStopAirVol = int.Parse(parts[15]);
                    TransportVolume = int.Parse(parts[16]);
                    Acceleration = int.Parse(parts[17]);
                    SwapSpeed = int.Parse(parts[18]);
                    DrainageKeepTime = int.Parse(parts[19]);
                    FlowRateTransportVolume = int.Parse(parts[20]);
                    // An empty property name tells bindings that every property may have changed,
                    // so one notification covers all fields.
                    OnPropertyChanged(string.Empty);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public string GetQueryLine()
        {
            return $"GMlq{Code.PadLeft(2)}";
        }

        public string GetCommandLine()
        {
            #region 使用反射获取类成员

            // Collects each property that has a StringLength attribute and skips those without
            // one.
            IDictionary<PropertyInfo, StringLengthAttribute> dicts = new Dictionary<PropertyInfo, StringLengthAttribute>();
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo item in properties)
            {
                var stringLength = Attribute.GetCustomAttribute(item, typeof(StringLengthAttribute)) as StringLengthAttribute;
                if (stringLength == null)
                {
                    continue;
                }

                dicts.Add(item, stringLength);
            }

            List<string> values = new List<string>();
            // The filter on index above 2 leaves the twenty value fields, and ordering by index
            // fixes their output order. For example, SuckMode (index 3, width 1) comes first,
            // SuckSpeed (index 4, width 5) second, and FlowRateTransportVolume (index 22) last.
            // Every attributed property is an int, which the cast relies on.
            foreach (var item in dicts.Where(x => x.Value.MinimumLength > 2).OrderBy(x => x.Value.MinimumLength))
            {
                int maxLength = item.Value.MaximumLength;
                int fieldValue = (int)item.Key.GetValue(this);

                var value = PadLeft(fieldValue, maxLength);
                values.Add(value);
            }


            #endregion

            // Filtered follows uu unpadded, then one space and the padded values joined by single
            // spaces, the layout SetValue splits apart.
            return $"GLlq{Code.PadLeft(2)}uu{Filtered} {string.Join(" ", values)}";
        }
    }

   
}
