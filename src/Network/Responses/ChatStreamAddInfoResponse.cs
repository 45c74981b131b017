/*
 * Parses details for a new chat stream: the stream type, an encrypted buffer, a dotted IPv4
 * address string and a port. StreamID stays uint.MaxValue until Decrypt is called with the
 * session. Decrypt decrypts the buffer and builds the ID from its first four bytes.
 */
using System;
using Client.Network.Sessions;

namespace Client.Network.Responses
{
    class ChatStreamAddInfoResponse : PacketIn
    {
        private byte[] varAddress;
        private byte[] varBuffer;
        private StreamTypes varStreamType = StreamTypes.Undefined;
        private uint varID = uint.MaxValue;
        private ushort varPort = ushort.MaxValue;


        public ChatStreamAddInfoResponse(byte[] data) :
            base(ResponsePacketCodes.ChatStreamAddInfo, data)
        {
            varStreamType = (StreamTypes)ReadInt();
            uint len = ReadInt();
            // Rejects a declared buffer length larger than the bytes left in the packet before
            // reading it.
            if (len > Length - Position)
                throw new Exception("Wrong stream info buffer size.");
            varBuffer = ReadBytes((int)len);

            string str = ReadPascalString();
            // Only a four-part dotted address is accepted, and byte.Parse throws on any part that
            // is not a number from 0 to 255.
            string[] parts = str.Split('.');
            if (parts.Length != 4)
                throw new Exception("Wrong ip address string.");

            varAddress = new byte[4];
            varAddress[0] = byte.Parse(parts[0]);
            varAddress[1] = byte.Parse(parts[1]);
            varAddress[2] = byte.Parse(parts[2]);
            varAddress[3] = byte.Parse(parts[3]);

            // The port is sent as 4 bytes, and the cast keeps only the low 16 bits.
            varPort = (ushort)ReadInt();
        }

        public override void Decrypt(IEncryptedSession session)
        {
            byte[] decrypted = session.Decrypt(varBuffer);

            // The ID is built big-endian, so decrypted bytes 00 00 01 02 give 258.
            varID = decrypted[0];
            varID <<= 8;
            varID |= decrypted[1];
            varID <<= 8;
            varID |= decrypted[2];
            varID <<= 8;
            varID |= decrypted[3];
        }

        public StreamTypes StreamType
        {
            get { return varStreamType; }
        }
        
        public uint StreamID
        {
            get { return varID; }
        }

        public byte[] Address
        {
            get { return varAddress; }
        }

        public ushort Port
        {
            get { return varPort; }
        }
    }
}
