/*
 * Sends the app version, UTF-16 encoded and encrypted by the session.
 */
using System;
using System.Text;
using Client.Network.Sessions;

namespace Client.Network.Requests {
	class OKSignatureRequest : PacketOut {
		public OKSignatureRequest(IEncryptedSession session)
				: base(RequestPacketCodes.OKSignature) {
			byte[] encrypted = session.Encrypt(Encoding.Unicode.GetBytes(App.Version));
			// The header goes first with the encrypted length, so no seek-back is needed.
			AllocDataInitHeader((ushort)encrypted.Length);
			Write(encrypted, 0, encrypted.Length);
		}
	}
}
