/*
 * Parses a chat-invite-accepted packet, whose only payload is the 4-byte big-endian ID of the user
 * who accepted.
 */
namespace Client.Network.Responses
{
    class ChatInviteAcceptedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;

        public ChatInviteAcceptedResponse(byte[] data) :
            base(ResponsePacketCodes.ChatInviteAccepted, data)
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
