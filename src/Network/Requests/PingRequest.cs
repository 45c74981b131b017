/*
 * Ping packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class PingRequest : PacketOut {
		public PingRequest() : base(RequestPacketCodes.Ping, 0) {
		}
	}
}
