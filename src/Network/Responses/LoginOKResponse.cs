/*
 * Parses a successful login: the assigned 4-byte user ID followed by the user's length-prefixed
 * name.
 */
namespace Client.Network.Responses
{
    class LoginOKResponse : PacketIn
    {
        private uint varUserID = uint.MaxValue;
        private string varName = string.Empty;

        public LoginOKResponse(byte[] data) :
            base(ResponsePacketCodes.LoginOK, data)
        {
            varUserID = ReadInt();
            varName = ReadPascalString();
        }

        public uint UserID
        {
            get
            {
                return varUserID;
            }
        }

        public string Name
        {
            get { return varName; }
        }
    }
}
