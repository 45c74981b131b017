/*
 * Outgoing packet built in memory: a 3-byte header (2-byte big-endian payload length, then the
 * code byte) and a big-endian payload. A subclass typically writes a zero-length header in the
 * constructor, appends the payload, seeks to 0 and rewrites the header with Length minus 3; Data
 * then returns the written bytes.
 */
using System.Text;
using System.IO;
using Client.Network.Sessions;

namespace Client.Network.Requests {
	abstract class PacketOut : MemoryStream {

		public const int HeaderSize = 3;

		protected RequestPacketCodes varCode = RequestPacketCodes.Undefined;

		/// <summary>
		/// Writes nothing; the subclass must call AllocDataInitHeader itself, before its payload.
		/// </summary>
		public PacketOut(RequestPacketCodes code) {
			varCode = code;
		}

		public PacketOut(RequestPacketCodes code, ushort length) {
			varCode = code;
			AllocDataInitHeader(length);
		}

		/// <summary>
		/// When called after Seek(0), this overwrites the 3 placeholder bytes, keeps Length, and
		/// leaves Position at 3.
		/// </summary>
		protected void AllocDataInitHeader(ushort length) {
			WriteShort(length);

			WriteByte((byte)varCode);
		}

		public virtual void Encrypt(IEncryptedSession session) {
		}

		public virtual void WriteShort(ushort val) {
			// Big-endian: 0x1234 is written as 0x12, 0x34.
			WriteByte((byte)(val >> 8));
			WriteByte((byte)(val & 0xFF));
		}

		public virtual void WriteShortLowEndian(ushort val) {
			WriteByte((byte)(val & 0xFF));
			WriteByte((byte)(val >> 8));
		}

		public virtual void WriteInt(uint val) {
			WriteByte((byte)(val >> 24));
			WriteByte((byte)((val >> 16) & 0xFF));
			WriteByte((byte)((val & 0xFFFF) >> 8));
			WriteByte((byte)((val & 0xFFFF) & 0xFF));
		}

		public virtual void WriteLong(ulong val) {
			WriteByte((byte)(val >> 56));
			WriteByte((byte)((val >> 48) & 0xFF));
			WriteByte((byte)((val >> 40) & 0xFF));
			WriteByte((byte)((val >> 32) & 0xFF));
			WriteByte((byte)((val >> 24) & 0xFF));
			WriteByte((byte)((val >> 16) & 0xFF));
			WriteByte((byte)((val >> 8) & 0xFF));
			WriteByte((byte)((val) & 0xFF));
		}

		public virtual void Fill(byte val, int num) {
			for(int i = 0; i < num; i++) {
				WriteByte(val);
			}
		}

		/// <summary>
		/// The prefix is the UTF-16 byte count, not the character count: "Hi" gives 00 04 then four
		/// bytes.
		/// </summary>
		public virtual void WritePascalString(string str) {
			byte[] temp = Encoding.Unicode.GetBytes(str);
			WriteShort((ushort)temp.Length);
			if(temp.Length > 0) {
				Write(temp, 0, temp.Length);
			}
		}

		public virtual void WriteString(string str) {
			WriteStringBytes(str);
			WriteByte(0);
		}

		public virtual void WriteStringBytes(string str) {
			byte[] temp = Encoding.Unicode.GetBytes(str);
			if(temp.Length > 0) {
				Write(temp, 0, temp.Length);
			}
		}

		public virtual void WriteString(string str, int maxlen) {
			byte[] temp = Encoding.Unicode.GetBytes(str);
			if(temp.Length > 0) {
				Write(temp, 0, (temp.Length < maxlen) ? temp.Length : maxlen);
			}
		}

		/// <summary>
		/// Reserves exactly len zero bytes, then overlays the text's UTF-16 bytes, cut at len bytes.
		/// </summary>
		public virtual void FillString(string str, int len) {
			long pos = Position;
			Fill(0, len);
			if(str == null) {
				return;
			}
			Position = pos;
			byte[] temp = Encoding.Unicode.GetBytes(str);
			if(temp.Length > 0) {
				Write(temp, 0, (len > temp.Length) ? temp.Length : len);
			}
			// Position ends len bytes past the start, as it also does when str is null.
			Position = pos + len;
		}

		public byte[] Data {
			get {
				// Trimming capacity to Length makes GetBuffer return an array exactly as long as
				// the packet.
				Capacity = (int)Length;
				return GetBuffer();
			}
		}
	}
}
