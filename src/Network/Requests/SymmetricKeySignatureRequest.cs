namespace Client.Network.Requests {
	/// <summary>
	/// Header length is the raw key length; the key is sent unencrypted.
	/// </summary>
	class SymmetricKeySignatureRequest : PacketOut {
		public SymmetricKeySignatureRequest(byte[] symmetrickey)
				: base(RequestPacketCodes.SymmetricKeySignature, (ushort)symmetrickey.Length) {
			Write(symmetrickey, 0, symmetrickey.Length);
		}
	}
}
