// Stands in for the chat server that can't be had: reading and writing its packets,
// [u16 big-endian body length][code byte][body], integers big-endian, strings as a u16 byte count
// then UTF-16LE bytes.
using System;
using System.IO;
using System.Text;
using Client.Network;

namespace NorlarixServer
{
    /// <summary>
    /// One packet read from a client: its code and a cursor over its body.
    /// </summary>
    class Packet
    {
        private byte varCode;
        private byte[] varBody;
        private int varPosition;

        private Packet(byte code, byte[] body)
        {
            varCode = code;
            varBody = body;
        }

        /// <summary>
        /// Blocks until a whole packet has arrived; throws EndOfStreamException when the peer closes.
        /// </summary>
        public static Packet Read(Stream stream)
        {
            byte[] header = ReadBytes(stream, 3);
            return new Packet(header[2], ReadBytes(stream, (header[0] << 8) | header[1]));
        }

        public static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                if (n <= 0) throw new EndOfStreamException("Connection closed.");
                read += n;
            }
            return data;
        }

        /// <summary>
        /// Builds a packet from its fields: uint as 4 bytes, ulong as 8, string with its length,
        /// byte[] as it is.
        /// </summary>
        public static byte[] Make(ResponsePacketCodes code, params object[] fields)
        {
            MemoryStream body = new MemoryStream();
            foreach (object field in fields)
            {
                byte[] bytes;
                if (field is uint) bytes = BigEndian((uint)field, 4);
                else if (field is ulong) bytes = BigEndian((ulong)field, 8);
                else if (field is string)
                {
                    byte[] text = Encoding.Unicode.GetBytes((string)field);
                    body.Write(BigEndian((ulong)text.Length, 2), 0, 2);
                    bytes = text;
                }
                else bytes = (byte[])field;
                body.Write(bytes, 0, bytes.Length);
            }

            byte[] packet = new byte[body.Length + 3];
            BigEndian((ulong)body.Length, 2).CopyTo(packet, 0);
            packet[2] = (byte)code;
            body.ToArray().CopyTo(packet, 3);
            return packet;
        }

        public static byte[] BigEndian(ulong value, int size)
        {
            byte[] bytes = new byte[size];
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte)value;
            return bytes;
        }

        public ulong ReadNumber(int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
                value = (value << 8) | varBody[varPosition++];
            return value;
        }

        public uint ReadInt()
        {
            return (uint)ReadNumber(4);
        }

        public byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(varBody, varPosition, bytes, 0, count);
            varPosition += count;
            return bytes;
        }

        public string ReadPascalString()
        {
            return Encoding.Unicode.GetString(ReadBytes((int)ReadNumber(2)));
        }

        public byte Code
        {
            get { return varCode; }
        }

        public byte[] Body
        {
            get { return varBody; }
        }
    }
}
