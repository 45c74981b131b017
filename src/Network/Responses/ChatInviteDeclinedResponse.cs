/*
 * Parses a chat-invite-declined packet, whose only payload is the 4-byte big-endian ID of the user
 * who declined.
 */
namespace Client.Network.Responses
{
    class ChatInviteDeclinedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        
        public ChatInviteDeclinedResponse(byte[] data) :
            base(ResponsePacketCodes.ChatInviteDeclined, data)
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
