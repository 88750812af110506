/*
 * Plain holder of a Token string, an optional Tag and an untyped Data payload; the two-argument
 * constructor leaves Tag null.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class NotifierMessage1ml
    {
        public NotifierMessage1ml() { }

        public NotifierMessage1ml(string token, object data =null)
        {
            Token = token;
            Data = data;
        }
        public string Token { get; set; }
        public string Tag { get; set; }

        public object Data { get; set; }
    }
}
