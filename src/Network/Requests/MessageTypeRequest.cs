/*
 * MessageType packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class MessageTypeRequest : PacketOut {
		public MessageTypeRequest(uint userid, string message)
				: base(RequestPacketCodes.MessageType, 0) {
		}
	}
}
