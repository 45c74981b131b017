/*
 * Parses a public key packet; the key is every byte after the 3-byte header, varDataSize of them.
 */
namespace Client.Network.Responses
{
    class PublicKeyResponse : PacketIn
    {
        private byte[] varPublicKey;

        public PublicKeyResponse(byte[] data) :
            base(ResponsePacketCodes.PublicKey, data)
        {
            varPublicKey = ReadBytes(varDataSize);
        }

        public byte[] PublicKey
        {
            get { return varPublicKey; }
        }
    }
}
