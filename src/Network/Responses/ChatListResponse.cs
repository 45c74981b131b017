/*
 * Parses a chat's member list: an 8-byte chat ID, a 4-byte count, then that many pairs of user ID
 * and length-prefixed name, gathered into Users keyed by ID.
 */
using System.Collections.Generic;

namespace Client.Network.Responses
{
    class ChatListResponse : PacketIn
    {
        private Dictionary<uint, string> varUsers = new Dictionary<uint, string>();
        private string varUserName = string.Empty;
        private ulong varChatID = ulong.MaxValue;

        public ChatListResponse(byte[] data) :
            base(ResponsePacketCodes.ChatList, data)
        {
            varChatID = ReadLong();

            uint num = ReadInt();
            uint id = 0;
            string name = string.Empty;

            for (int i = 0; i < num; i++)
            {
                id = ReadInt();
                name = ReadPascalString();

                // Dictionary.Add throws on a repeated user ID, so one duplicate fails the whole
                // packet.
                varUsers.Add(id, name);
            }
        }

        public Dictionary<uint, string> Users
        {
            get
            {
                return varUsers;
            }
        }

        public ulong ChatID
        {
            get { return varChatID; }
        }
    }
}
