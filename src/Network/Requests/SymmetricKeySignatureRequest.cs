namespace Client.Network.Requests {
	/// <summary>
	/// Header length is the given key's length; the key is sent as given, which the caller has
	/// encrypted with the server's public key (IEncryptedSession.EncryptSymmetricKey).
	/// </summary>
	class SymmetricKeySignatureRequest : PacketOut {
		public SymmetricKeySignatureRequest(byte[] symmetrickey)
				: base(RequestPacketCodes.SymmetricKeySignature, (ushort)symmetrickey.Length) {
			Write(symmetrickey, 0, symmetrickey.Length);
		}
	}
}
