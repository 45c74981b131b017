/*
 * MessageSend packet: 4-byte user id, then the message as a length-prefixed UTF-16 string.
 */
namespace Client.Network.Requests {
	class MessageSendRequest : PacketOut {
		public MessageSendRequest(uint userid, string message)
				: base(RequestPacketCodes.MessageSend, 0) {
			WriteInt(userid);
			WritePascalString(message);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
