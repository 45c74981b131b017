/*
 * RenameContact packet: 4-byte id, then the new name as a length-prefixed UTF-16 string.
 */
namespace Client.Network.Requests {
	class RenameContactRequest : PacketOut {
		public RenameContactRequest(uint id, string name)
				: base(RequestPacketCodes.RenameContact, 0) {
			WriteInt(id);
			WritePascalString(name);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
