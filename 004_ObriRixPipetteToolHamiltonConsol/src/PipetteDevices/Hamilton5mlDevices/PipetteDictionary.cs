/*
 * Lookup tables for 5ml pipettes: the two tip types, and the error texts shared with the 1ml
 * model.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
{
    public class PipetteDictionary
    {
        public IList<TipType> LoadTipTypeList()
        {
            IList<TipType> list = new List<TipType>();
            // Code 0 is the unfiltered 5000 µl tip and code 1 the filtered one.
            list.Add(new TipType { Code = 0, Volume = TipVolume.Vol_5000μl, IsFiltered = false });
            list.Add(new TipType { Code = 1, Volume = TipVolume.Vol_5000μl, IsFiltered = true });
            return list;
        }

        /// <summary>
        /// 错误码与1ml移液枪相同
        /// </summary>
        public IDictionary<int, string> LoadErrorInfoDictionary()
        {
            // Builds a new 1ml dictionary on each call.
            return new HamiltonDevices.PipetteDictionary().LoadErrorInfoDictionary();
        }
    }
}
