/*
 * Parses notice that a user left a chat, whose only payload is the user's 4-byte ID.
 */
namespace Client.Network.Responses
{
    class ChatUserLeaveResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;

        public ChatUserLeaveResponse(byte[] data) :
            base(ResponsePacketCodes.ChatUserLeave, data)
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
