/*
 * Parses a login failure, whose only payload is a length-prefixed message string.
 */
namespace Client.Network.Responses
{
    class LoginErrorResponse : PacketIn
    {
        private string varMessage = string.Empty;

        public LoginErrorResponse(byte[] data) :
            base(ResponsePacketCodes.LoginError, data)
        {
            varMessage = ReadPascalString();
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
