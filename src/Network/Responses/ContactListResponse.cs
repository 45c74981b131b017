/*
 * Parses the contact list: a 4-byte count, then for each contact an ID, a name string and a 4-byte
 * status code.
 */
using System.Collections.Generic;

namespace Client.Network.Responses
{
    class ContactListResponse : PacketIn
    {
        private Dictionary<uint, object[]> varContacts = new Dictionary<uint, object[]>();

        public ContactListResponse(byte[] data) :
            base(ResponsePacketCodes.ContactList, data)
        {
            uint num = ReadInt();
            uint id = uint.MaxValue;
            StatusCodes status = StatusCodes.Undefined;
            string name = string.Empty;
            for (int i = 0; i < num; i++)
            {
                id = ReadInt();
                name = ReadPascalString();
                status = (StatusCodes)ReadInt();
                // Each value array holds the status at index 0 and the name at index 1, the
                // reverse of the wire order; a repeated ID throws.
                varContacts.Add(id, new object[] { status, name });
            }
        }

        public Dictionary<uint, object[]> Contacts
        {
            get { return varContacts; }
        }
    }
}
