/*
 * ChatGetList packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class ChatGetListRequest : PacketOut {
		public ChatGetListRequest() : base(RequestPacketCodes.ChatGetList, 0) {
		}
	}
}
