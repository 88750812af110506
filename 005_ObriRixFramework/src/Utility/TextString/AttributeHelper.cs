/*
 * Looks up the enum member's field by its name and returns its T attribute, or null if absent or
 * the value names no member.
 */
using System.Reflection;

namespace ObriRix.Utility.TextString
{
    public class AttributeHelper
    {
        /// <summary>
        /// 获取枚举值上的特性
        /// </summary>
        public T GetAttributeOfType<T>(Enum value) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>(false);
        }
    }
}
