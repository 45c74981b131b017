/*
 * ChatStreamsGetList packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class ChatStreamGetListRequest : PacketOut {
		public ChatStreamGetListRequest()
				: base(RequestPacketCodes.ChatStreamsGetList, 0) {
		}
	}
}
