/*
 * Parses notice that a user added a stream to the chat. The fields are the user's ID, the stream
 * type, the stream's address as a length-prefixed string and the port.
 */
namespace Client.Network.Responses
{
    class ChatStreamAddedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private StreamTypes varStreamType = StreamTypes.Undefined;
        private string varAddress = string.Empty;
        private ushort varPort = ushort.MaxValue;

        public ChatStreamAddedResponse(byte[] data) :
            base(ResponsePacketCodes.ChatStreamAdded, data)
        {
            varUserID = ReadInt();
            varStreamType = (StreamTypes)ReadInt();
            varAddress = ReadPascalString();
            // The port is sent as 4 bytes, and the cast keeps only its low 16 bits, so 0x00011F90
            // becomes 8080.
            varPort = (ushort)ReadInt();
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

        public string Address
        {
            get
            {
                return varAddress;
            }
        }

        public ushort Port
        {
            get
            {
                return varPort;
            }
        }
    }
}
