/*
 * AddContactHandled packet: 4-byte big-endian id and one byte, 1 for accept, 0 otherwise.
 */
namespace Client.Network.Requests {
	class AddContactHandledRequest : PacketOut {
		public AddContactHandledRequest(uint id, bool accept)
				: base(RequestPacketCodes.AddContactHandled, 0) {
			WriteInt(id);
			WriteByte((byte)(accept ? 1 : 0));
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
