/*
 * Logout packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class LogoutRequest : PacketOut {
		public LogoutRequest() : base(RequestPacketCodes.Logout, 0) {
		}
	}
}
