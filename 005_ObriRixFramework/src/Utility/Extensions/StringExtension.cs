/*
 * Adds an int overload of PadLeft that zero-pads the decimal text, so 42.PadLeft(5) gives 00042.
 */
namespace ObriRix.Utility.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// 左侧补零到指定宽度
        /// </summary>
        public static string PadLeft(this int value, int width)
        {
            return value.ToString().PadLeft(width, '0');
        }
    }
}
