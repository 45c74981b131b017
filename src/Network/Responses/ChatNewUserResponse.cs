/*
 * Parses notice of a user joining a chat: a 4-byte user ID, then the user's length-prefixed name.
 */
namespace Client.Network.Responses
{
    class ChatNewUserResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private string varUserName = string.Empty;

        public ChatNewUserResponse(byte[] data) :
            base(ResponsePacketCodes.ChatNewUser, data)
        {
            varUserID = ReadInt();
            varUserName = ReadPascalString();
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
            get { return varUserName; }
        }
    }
}
