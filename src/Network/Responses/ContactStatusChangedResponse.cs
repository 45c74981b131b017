/*
 * Parses a contact's status change: the user ID and a 4-byte status code, followed by the
 * contact's length-prefixed name.
 */
namespace Client.Network.Responses
{
    class ContactStatusChangedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private StatusCodes varStatusCode = StatusCodes.Undefined;
        private string varName = string.Empty;

        public ContactStatusChangedResponse(byte[] data) :
            base(ResponsePacketCodes.ContactStatusChanged, data)
        {
            varUserID = ReadInt();
            varStatusCode = (StatusCodes)ReadInt();
            // The name is read last, so it must be the final field in the payload.
            varName = ReadPascalString();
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

        public string Name
        {
            get { return varName; }
        }
    }
}
