/*
 * Parses a stored message: the sender's ID, an 8-byte timestamp and the length-prefixed text.
 */
using System;

namespace Client.Network.Responses
{
    class MessageReceivedResponse : PacketIn
    {
        private DateTime varDate;
        private uint varUserID = uint.MaxValue;
        private string varMessage = string.Empty;

        public MessageReceivedResponse(byte[] data) :
            base(ResponsePacketCodes.MessageReceived, data)
        {
            varUserID = ReadInt();
            // The 8 bytes pass through DateTime.FromBinary and the result is then converted to
            // local time.
            varDate = DateTime.FromBinary((long)ReadLong());
            varDate = varDate.ToLocalTime();
            varMessage = ReadPascalString();
        }

        public uint UserID
        {
            get { return varUserID; }
        }

        public string Message
        {
            get { return varMessage; }
        }

        public DateTime Date
        {
            get { return varDate; }
        }
    }
}
