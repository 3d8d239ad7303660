using System.IO.Pipes;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Response string and command.
    /// - when command is executed by the contoller, response is sent.
    /// - the clent (ie. driver needs to wait).
    /// </summary>
    public class StringResponse
    {
        public string Command;
        public string Response;
        public int Value;
        public StringResponse(string cmd)
        {
            Command = cmd;
            Response = "";
            Value = 0;
        }
    }
}
