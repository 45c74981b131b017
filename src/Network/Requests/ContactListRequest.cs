/*
 * ContactList packet: only the 3-byte header, with payload length zero.
 */
namespace Client.Network.Requests {
	class ContactListRequest : PacketOut {
		public ContactListRequest() : base(RequestPacketCodes.ContactList, 0) {
		}
	}
}
