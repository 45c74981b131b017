/*
 * Represents a logout confirmation; nothing is read past the header.
 */
namespace Client.Network.Responses
{
    class LogoutOKResponse : PacketIn
    {
        public LogoutOKResponse(byte[] data) :
            base(ResponsePacketCodes.LogoutOK, data)
        {
        }
    }
}
