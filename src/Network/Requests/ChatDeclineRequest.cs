/*
 * ChatDecline packet whose payload is the 4-byte big-endian id alone.
 */
namespace Client.Network.Requests {
	class ChatDeclineRequest : PacketOut {
		public ChatDeclineRequest(uint id)
				: base(RequestPacketCodes.ChatDecline, 0) {
			WriteInt(id);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
