/*
 * SearchContact packet whose payload is the name as a length-prefixed UTF-16 string.
 */
namespace Client.Network.Requests {
	class SearchContactRequest : PacketOut {
		public SearchContactRequest(string name)
				: base(RequestPacketCodes.SearchContact, 0) {
			WritePascalString(name);
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)(Length - 3));
		}
	}
}
