/*
 * Appends prefix, value and suffix to a StringBuilder only when a nullable int or uint has a
 * value, returning the same builder for chaining.
 */
using System.Text;

namespace ObriRix.IoTDevice.Extensions;

public static class StringBuilderExtensions
{
    public static StringBuilder AppendIfHasValue(this StringBuilder sb, int? value, string prefix = "",
        string suffix = "")
    {
        // A null value appends nothing, not even prefix or suffix.
        if (value.HasValue)
        {
            sb.Append(prefix).Append(value.Value).Append(suffix);
        }

        return sb;
    }

    public static StringBuilder AppendIfHasValue(this StringBuilder sb, uint? value, string prefix = "",
        string suffix = "")
    {
        if (value.HasValue)
        {
            sb.Append(prefix).Append(value.Value).Append(suffix);
        }

        return sb;
    }
}
