/*
 * Parses a chat message packet into the sender's 4-byte user ID followed by the length-prefixed
 * message text, read in that order.
 */
namespace Client.Network.Responses
{
    public class ChatMessageResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private string varMessage = string.Empty;

        public ChatMessageResponse(byte[] data) :
            base(ResponsePacketCodes.ChatMessage, data)
        {
            varUserID = ReadInt();
            varMessage = ReadPascalString();
        }

        public uint UserID
        {
            get
            {
                return varUserID;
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
