/*
 * ChatMessage packet: 4-byte id, then the message as a length-prefixed UTF-16 string.
 */
namespace Client.Network.Requests {
	class ChatMessageRequest : PacketOut {
		public ChatMessageRequest(uint id, string message)
				: base(RequestPacketCodes.ChatMessage, 0) {
			WriteInt(id);
			WritePascalString(message);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
