/*
 * Same shape as the 1ml message: Token, Tag and untyped Data, with Data defaulting to null and Tag
 * left unset.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class NotifierMessage5ml
    {
        public NotifierMessage5ml()
        { }

        public NotifierMessage5ml(string token, object data = null)
        {
            Token = token;
            Data = data;
        }
        public string Token { get; set; }
        public string Tag { get; set; }

        public object Data { get; set; }
    }
}
