/*
 * Login packet whose body is written only in Encrypt; before that it is just a header with length
 * zero.
 */
using System.Text;
using Client.Network.Sessions;

namespace Client.Network.Requests {
	class LoginRequest : PacketOut {

		string varUserName;
		byte[] varPassword;

		public LoginRequest(string username, byte[] password)
				: base(RequestPacketCodes.Login, 0) {
			varUserName = username;
			varPassword = password;
		}

		public override void Encrypt(IEncryptedSession session) {
			// The username goes in as UTF-16 bytes; each encrypted field is then written as a
			// 2-byte length and its bytes.
			byte[] username = session.Encrypt(Encoding.Unicode.GetBytes(varUserName));
			byte[] password = session.Encrypt(varPassword);

			varUserName = "";
			varPassword = null;

			WriteShort((ushort)username.Length);
			Write(username, 0, username.Length);
			WriteShort((ushort)password.Length);
			Write(password, 0, password.Length);

			int length = (int)Length - 3;
			Seek(0, System.IO.SeekOrigin.Begin);
			AllocDataInitHeader((ushort)length);
		}
	}
}
