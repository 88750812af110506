/*
 * Thin wrappers over Newtonsoft.Json's static convert calls with default settings, placed in
 * System.Text so any file importing that namespace reaches them.
 */
using Newtonsoft.Json;

namespace System.Text
{
    /// <summary>
    /// JSON 序列化(Newtonsoft.Json 默认设置：紧凑，含公共字段，按声明顺序)
    /// </summary>
    public static class JsonHelper
    {
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
