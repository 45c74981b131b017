/*
 * Parses a chat invitation packet, whose only payload is a 4-byte big-endian user ID.
 */
namespace Client.Network.Responses
{
    class ChatInvitedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;

        public ChatInvitedResponse(byte[] data) :
            base(ResponsePacketCodes.ChatInvited, data)
        {
            varUserID = ReadInt();
        }

        public uint UserID
        {
            get
            {
                return varUserID;
            }
        }
    }
}
