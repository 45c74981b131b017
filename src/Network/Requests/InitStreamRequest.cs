/*
 * InitStream packet: client type, optional current user ID, provider id, 8-byte chat id, optional
 * stream id, then stream type.
 */
namespace Client.Network.Requests {
	class InitStreamRequest : PacketOut {
		public InitStreamRequest(
				ClientType client,
				uint providerid, ulong chatid, uint streamid, StreamTypes type)
				: base(RequestPacketCodes.InitStream, 0) {
			WriteInt((uint)client);
			// Readers and providers each add one 4-byte field, so either payload is 24 bytes.
			if(client == ClientType.StreamReader) {
				WriteInt(NetworkManager.CurrentUser.ID);
			}
			WriteInt(providerid);
			WriteLong(chatid);

			if(client == ClientType.StreamProvider) {
				WriteInt(streamid);
			}

			WriteInt((uint)type);

			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
