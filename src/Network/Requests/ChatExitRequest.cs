/*
 * ChatExit packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class ChatExitRequest : PacketOut {
		public ChatExitRequest() : base(RequestPacketCodes.ChatExit, 0) {
		}
	}
}
