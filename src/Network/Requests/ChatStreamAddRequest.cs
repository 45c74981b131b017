/*
 * ChatStreamAdd packet whose payload is the stream type's numeric value as a 4-byte integer.
 */
namespace Client.Network.Requests {
	class ChatStreamAddRequest : PacketOut {
		public ChatStreamAddRequest(StreamTypes type)
				: base(RequestPacketCodes.ChatStreamAdd, 0) {
			WriteInt((uint)type);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
