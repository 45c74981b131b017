/*
 * Represents a server ping; nothing is read past the header.
 */
namespace Client.Network.Responses
{
    class ServerPingResponse : PacketIn
    {
        public ServerPingResponse(byte[] data) :
            base(ResponsePacketCodes.ServerPing, data)
        {
        }
    }
}
