/*
 * Parses the outcome of a contact request: the user's 4-byte ID, then one acceptance byte.
 */
namespace Client.Network.Responses
{
    class AddToContactsResultResponse : PacketIn
    {
        private bool varAccepted = false;
        private uint varUserID = uint.MaxValue;

        public AddToContactsResultResponse(byte[] data) :
            base(ResponsePacketCodes.AddToContactsResult, data)
        {
            varUserID = ReadInt();
            // Only the value 1 counts as accepted; any other byte gives false.
            varAccepted = (ReadByte() == 1);
        }

        public bool Accepted
        {
            get { return varAccepted; }
        }

        public uint UserID
        {
            get { return varUserID; }
        }
    }
}
