/*
 * Base for incoming packets. It wraps the raw bytes in a MemoryStream and, in the constructor,
 * checks a 3-byte header: a 2-byte big-endian payload size and a 1-byte packet code. Subclass
 * constructors then read their fields in wire order through the big-endian helpers. Subclasses
 * with encrypted content override Decrypt, which runs after construction.
 */
using System;
using System.IO;
using System.Text;
using Client.Network.Sessions;

namespace Client.Network.Responses
{
    public abstract class PacketIn : MemoryStream
    {
        /// <summary>
        /// Two size bytes plus one code byte, so a 10-byte packet must declare a size of 7.
        /// </summary>
        public const int HeaderSize = sizeof(byte) * 3;

        protected ResponsePacketCodes varCode = ResponsePacketCodes.Undefined;
        protected ushort varFixedSize;
        protected ushort varDataSize;

        public PacketIn(ResponsePacketCodes code, byte[] data)
            : base(data)
        {
            varCode = code;

            varDataSize = ReadShort();
            if (varDataSize != (data.Length - HeaderSize))
                throw new Exception("PacketIn. Wrong packet data size.");

            byte respCode = (byte)ReadByte();
            if ((byte)varCode != respCode)
                throw new Exception("PacketIn. Wrong packet code.");
        }

        /// <summary>
        /// Does nothing here; overriding subclasses use the session to fill fields that could not
        /// be read at construction.
        /// </summary>
        public virtual void Decrypt(IEncryptedSession session)
        {
        }

        /// <summary>
        /// Big-endian, so bytes 01 02 give 0x0102 = 258.
        /// </summary>
        public virtual ushort ReadShort()
        {
            int a = ReadByte();
            int b = ReadByte();
            return (ushort)((b & 0xFF) | ((a & 0xFF) << 8));
        }

        // Intel's low-endian stuff
        public virtual ushort ReadShortLowEndian()
        {
            // The reverse of ReadShort, so bytes 01 02 give 0x0201 = 513.
            int a = ReadByte();
            int b = ReadByte();
            return (ushort)((a & 0xFF) | ((b & 0xFF) << 8));
        }

        /// <summary>
        /// Big-endian, so bytes 00 00 01 00 give 256.
        /// </summary>
        public virtual uint ReadInt()
        {
            int a = ReadByte();
            int b = ReadByte();
            int c = ReadByte();
            int d = ReadByte();

            return (uint)(a << 24 | b << 16 | c << 8 | d);
        }

        public virtual ulong ReadLong()
        {
            long a = ReadByte();
            long b = ReadByte();
            long c = ReadByte();
            long d = ReadByte();
            long e = ReadByte();
            long f = ReadByte();
            long g = ReadByte();
            long h = ReadByte();

            return (ulong)(a << 56 | b << 48 | c << 40 | d << 32 | e << 24 | f << 16 | g << 8 | h);
        }

        public void Skip(long num)
        {
            Seek(num, SeekOrigin.Current);
        }

        /// <summary>
        /// maxlen is a byte count decoded as UTF-16 little-endian, two bytes per character; if
        /// fewer bytes remain, the rest of the array stays zero.
        /// </summary>
        public virtual string ReadString(int maxlen)
        {
            byte[] str = new byte[maxlen];
            Read(str, 0, maxlen);

            return Encoding.Unicode.GetString(str);
        }

        /// <summary>
        /// The prefix is a big-endian byte count, not a character count, so "Hi" is sent as 00 04
        /// followed by four bytes.
        /// </summary>
        public virtual string ReadPascalString()
        {
            int length = ReadShort();
            return ReadString(length);
        }

        public virtual byte[] ReadBytes(int maxlen)
        {
            byte[] str = new byte[maxlen];
            Read(str, 0, maxlen);

            return str;
        }

    }
}
