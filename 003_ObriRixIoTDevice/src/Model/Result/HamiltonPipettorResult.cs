using System.Text.RegularExpressions;

namespace ObriRix.IoTDevice.Model.Result;

public class HamiltonPipettorResult
{
    public static bool? TipCheckResultResolver(string resp)
    {
        // The lookbehind takes the single character after the first "rt". Any value other than "1"
        // counts as false, and a reply without "rt" gives null.
        Regex regex = new Regex(@"(?<=rt).{1}");
        Match match = regex.Match(resp);
        if (match.Success)
        {
            var val = match.Value;
            if (val == "1")
            {
                return true;
            }
            return false;
        }
        return null;
    }

    public static bool? ActResultResolver(string resp)
    {
        // Takes the two characters after the first "er": "00" (no error) gives true, any other
        // code false. A reply without "er" gives null.
        Regex regex = new Regex(@"(?<=er).{2}");
        Match match = regex.Match(resp);
        if (match.Success)
        {
            var val = match.Value;
            if (val == "00")
            {
                return true;
            }
            return false;
        }
        return null;
    }
}
