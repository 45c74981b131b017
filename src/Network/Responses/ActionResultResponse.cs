/*
 * Parses an action-result packet: a 4-byte code cast to ActionResults, then a length-prefixed
 * message, read in that order and exposed read-only.
 */
namespace Client.Network.Responses
{
    class ActionResultResponse : PacketIn
    {
        private ActionResults varResult = ActionResults.Undefined;
        private string varMessage = string.Empty;

        public ActionResultResponse(byte[] data) :
            base(ResponsePacketCodes.ActionResult, data)
        {
            varResult = (ActionResults)ReadInt();
            varMessage = ReadPascalString();
        }

        public ActionResults Result
        {
            get
            {
                return varResult;
            }
        }

        public string Message
        {
            get
            {
                return varMessage;
            }
        }
    }
}
