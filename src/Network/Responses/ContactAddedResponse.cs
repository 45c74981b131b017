/*
 * Parses a newly added contact: the user ID, a 4-byte status code, then the length-prefixed user
 * name.
 */
namespace Client.Network.Responses
{
    class ContactAddedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private string varUserName = string.Empty;
        private StatusCodes varStatusCode = StatusCodes.Undefined;

        public ContactAddedResponse(byte[] data) :
            base(ResponsePacketCodes.ContactAdded, data)
        {
            varUserID = ReadInt();
            // Status comes before the name here, the opposite of the contact list packet's order.
            varStatusCode = (StatusCodes)ReadInt();
            varUserName = ReadPascalString();
        }

        public uint UserID
        {
            get
            {
                return varUserID;
            }
        }

        public StatusCodes StatusCode
        {
            get
            {
                return varStatusCode;
            }
        }

        public string UserName
        {
            get { return varUserName; }
        }
    }
}
