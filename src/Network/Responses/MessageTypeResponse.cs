/*
 * Parses a message-type notice, whose only payload is a 4-byte user ID.
 */
namespace Client.Network.Responses
{
    class MessageTypeResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;

        public MessageTypeResponse(byte[] data) :
            base(ResponsePacketCodes.MessageType, data)
        {
            varUserID = ReadInt();
        }

        public uint UserID
        {
            get { return varUserID; }
        }
    }
}
