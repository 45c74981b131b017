/*
 * Represents version acceptance; nothing is read past the header.
 */
namespace Client.Network.Responses
{
    class VersionOKResponse : PacketIn
    {
        public VersionOKResponse(byte[] data) :
            base(ResponsePacketCodes.VersionOK, data)
        {
        }
    }
}
