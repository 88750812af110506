/*
 * Values are implicit from zero, so reordering members changes their numbers.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    /// <summary>
    /// 枚举与吸取曲线种类
    /// </summary>
    public enum CurveType
    {
        Volume,
        Clot,
        Vaccum,
        AirBubble,
        Other,
    }
}
