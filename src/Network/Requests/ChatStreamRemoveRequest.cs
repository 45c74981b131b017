/*
 * ChatStreamRemove packet whose payload is the stream type's numeric value as a 4-byte integer.
 */
namespace Client.Network.Requests {
	class ChatStreamRemoveRequest : PacketOut {
		public ChatStreamRemoveRequest(StreamTypes type)
				: base(RequestPacketCodes.ChatStreamRemove, 0) {
			WriteInt((uint)type);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
