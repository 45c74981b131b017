/*
 * Parses notice that a contact was removed, whose only payload is that user's 4-byte ID.
 */
namespace Client.Network.Responses
{
    class ContactRemovedResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;

        public ContactRemovedResponse(byte[] data) :
            base(ResponsePacketCodes.ContactRemoved, data)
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
