/*
 * Parses a symmetric key signature packet, whose signature is every payload byte after the header.
 */
namespace Client.Network.Responses
{
    class SymmetricKeySignatureResponse : PacketIn
    {
        private byte[] varSignature;

        public SymmetricKeySignatureResponse(byte[] data) :
            base(ResponsePacketCodes.SymmetricKeySignature, data)
        {
            varSignature = ReadBytes(varDataSize);
        }

        public byte[] Signature
        {
            get { return varSignature; }
        }
    }
}
