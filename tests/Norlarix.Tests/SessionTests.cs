/*
 * Checks TripleDESEncryptedSession's key exchange and the packet encoding built on it. Handshake
 * plays both sides. The client session is made from the server's public key, and its encrypted
 * symmetric key goes to the server. The server returns a signature for the client to check. After
 * that, each side decrypts what the other encrypts, and LoginRequest's fields can be read back by
 * the server. FieldPacket tests PacketOut's fixed-length string field.
 */
using System;
using System.IO;
using System.Text;
using Client.Network;
using Client.Network.Requests;
using Client.Network.Sessions;
using Xunit;

namespace Norlarix.Tests
{
    public class SessionTests
    {
        static IEncryptedSession Handshake(IEncryptedSession server, out byte[] signature)
        {
            IEncryptedSession client = TripleDESEncryptedSession.CreateInstance(server.GetPublicKey());
            // Decrypting the client's key gives the server the shared key, which the round-trip
            // tests rely on.
            server.DecryptSymetricKey(client.EncryptSymmetricKey(), out signature);
            return client;
        }

        [Fact]
        public void ClientKeyIsSignedByServerAndBothSidesShareIt()
        {
            IEncryptedSession server = TripleDESEncryptedSession.CreateInstance();
            byte[] signature;
            IEncryptedSession client = Handshake(server, out signature);

            client.CheckSymmetricKeySignature(signature);

            byte[] text = Encoding.Unicode.GetBytes("1.0.0.0");
            // The round trip is checked both ways, so both sessions must hold the same key.
            Assert.Equal(text, server.Decrypt(client.Encrypt(text)));
            Assert.Equal(text, client.Decrypt(server.Encrypt(text)));
        }

        [Fact]
        public void WrongSignatureIsRefused()
        {
            IEncryptedSession server = TripleDESEncryptedSession.CreateInstance();
            byte[] signature;
            IEncryptedSession client = Handshake(server, out signature);

            // Flipping all bits of one middle byte must make the check throw.
            // Assert.Throws<Exception> requires exactly the base Exception type, not a subclass.
            signature[signature.Length / 2] ^= 0xFF;

            Assert.Throws<Exception>(() => client.CheckSymmetricKeySignature(signature));
        }

        [Fact]
        public void LoginRequestCarriesEncryptedNameAndPasswordHash()
        {
            IEncryptedSession server = TripleDESEncryptedSession.CreateInstance();
            byte[] signature;
            IEncryptedSession client = Handshake(server, out signature);
            byte[] hash = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

            LoginRequest request = new LoginRequest("alice", hash);
            request.Encrypt(client);

            // Reads the layout. A 2-byte big-endian length excludes the 3-byte header, then comes
            // the code byte, 3 here. Each field follows as a 2-byte length and its encrypted
            // bytes.
            BinaryReader reader = new BinaryReader(new MemoryStream(request.Data));
            Func<ushort> readShort = () => (ushort)(reader.ReadByte() << 8 | reader.ReadByte());
            Assert.Equal(request.Length - 3, readShort());
            Assert.Equal(3, reader.ReadByte());
            byte[] name = reader.ReadBytes(readShort());
            byte[] password = reader.ReadBytes(readShort());
            // The name is UTF-16 (Encoding.Unicode) before encryption, while the hash goes in as
            // raw bytes.
            Assert.Equal("alice", Encoding.Unicode.GetString(server.Decrypt(name)));
            Assert.Equal(hash, server.Decrypt(password));
        }

        class FieldPacket : PacketOut
        {
            /// <summary>
            /// The marker byte 7 after the field shows where FillString stopped writing.
            /// </summary>
            public FieldPacket(string text, int len) : base(RequestPacketCodes.Login)
            {
                FillString(text, len);
                WriteByte(7);
            }
        }

        [Fact]
        public void FixedFieldHoldsTheWholeTextAndIsPaddedToItsLength()
        {
            byte[] data = new FieldPacket("alice", 16).Data;

            // The 17 bytes are the 16-byte field plus the marker. "alice" takes 10 UTF-16 bytes,
            // and three NUL characters pad it to 16.
            Assert.Equal(17, data.Length);
            Assert.Equal("alice\0\0\0", Encoding.Unicode.GetString(data, 0, 16));
            Assert.Equal(7, data[16]);
            // A 6-byte field fits only three UTF-16 characters, so the text is cut to "ali".
            Assert.Equal("ali", Encoding.Unicode.GetString(new FieldPacket("alice", 6).Data, 0, 6));
        }
    }
}
