/*
 * Parses notice that a user removed a stream: the user's 4-byte ID followed by a 4-byte stream
 * type.
 */
namespace Client.Network.Responses
{
    class ChatStreamRemovedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private StreamTypes varStreamType = StreamTypes.Undefined;

        public ChatStreamRemovedResponse(byte[] data) :
            base(ResponsePacketCodes.ChatStreamRemoved, data)
        {
            varUserID = ReadInt();
            // The cast does no range check, so an unlisted value is kept as an unnamed StreamTypes
            // value.
            varStreamType = (StreamTypes)ReadInt();
        }

        public uint UserID
        {
            get
            {
                return varUserID;
            }
        }

        public StreamTypes StreamType
        {
            get
            {
                return varStreamType;
            }
        }
    }
}
