/*
 * Parses an incoming contact request: the requesting user's ID, then two length-prefixed strings,
 * the user name and the accompanying message, read in that order.
 */
namespace Client.Network.Responses
{
    class HandleAddToContactsResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private string varUserName = string.Empty;
        private string varMessage = string.Empty;

        public HandleAddToContactsResponse(byte[] data) :
            base(ResponsePacketCodes.HandleAddToContacts, data)
        {
            varUserID = ReadInt();
            varUserName = ReadPascalString();
            // The message follows the name directly, with no separator beyond each string's own
            // length prefix.
            varMessage = ReadPascalString();
        }

        public uint UserID
        {
            get
            {
                return varUserID;
            }
        }

        public string UserName
        {
            get
            {
                return varUserName;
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
