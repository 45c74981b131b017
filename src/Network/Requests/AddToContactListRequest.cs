/*
 * AddToContactList packet: 4-byte id followed by the message as a length-prefixed UTF-16 string.
 */
namespace Client.Network.Requests {
	class AddToContactListRequest : PacketOut {
		public AddToContactListRequest(uint id, string message)
				: base(RequestPacketCodes.AddToContactList, 0) {
			WriteInt(id);
			WritePascalString(message);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
