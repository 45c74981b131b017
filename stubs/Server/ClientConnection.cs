// Stands in for the chat server that can't be had: one client's connection, its handshake
// and its packets.
using System;
using System.Net.Sockets;
using System.Text;
using Client.Network;
using Client.Network.Sessions;

namespace NorlarixServer
{
    /// <summary>
    /// Runs on its own thread: sends the public key, takes the client's 3DES key, checks its version,
    /// then hands every packet to the server until the socket closes.
    /// </summary>
    class ClientConnection
    {
        private Socket varSocket;
        private NetworkStream varStream;
        private ChatServer varServer;
        private IEncryptedSession varSession = TripleDESEncryptedSession.CreateInstance();
        private object varSendLocker = new object();
        private uint varUserID = uint.MaxValue;
        private string varPeer;

        public ClientConnection(Socket socket, ChatServer server)
        {
            varSocket = socket;
            varPeer = socket.RemoteEndPoint.ToString();
            varSocket.NoDelay = true;
            varStream = new NetworkStream(socket, true);
            varServer = server;
        }

        public void Run()
        {
            try
            {
                Send(Packet.Make(ResponsePacketCodes.PublicKey, varSession.GetPublicKey()));

                Packet key = Packet.Read(varStream);
                if (key.Code != (byte)RequestPacketCodes.SymmetricKeySignature)
                    throw new Exception("Symmetric key expected.");
                byte[] signature;
                varSession.DecryptSymetricKey(key.Body, out signature);
                Send(Packet.Make(ResponsePacketCodes.SymmetricKeySignature, signature));

                Packet ok = Packet.Read(varStream);
                if (ok.Code != (byte)RequestPacketCodes.OKSignature)
                    throw new Exception("Client version expected.");
                string version = Encoding.Unicode.GetString(varSession.Decrypt(ok.Body));
                bool versionok = version == varServer.Version;
                if (versionok)
                    Send(Packet.Make(ResponsePacketCodes.VersionOK));
                else
                    Send(Packet.Make(ResponsePacketCodes.VersionWrong, varServer.Version));

                // A client with the wrong version is kept until it leaves, but nothing it sends is heard.
                while (true)
                {
                    Packet packet = Packet.Read(varStream);
                    if (versionok)
                        varServer.Handle(this, packet);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Client " + varPeer + ": " + exc.Message);
            }

            varServer.Disconnected(this);
            Close();
        }

        /// <summary>
        /// A failed send closes the socket, which ends Run and so takes the user offline.
        /// </summary>
        public void Send(byte[] packet)
        {
            lock (varSendLocker)
            {
                try
                {
                    varStream.Write(packet, 0, packet.Length);
                }
                catch
                {
                    Close();
                }
            }
        }

        public void Close()
        {
            try
            {
                varSocket.Shutdown(SocketShutdown.Both);
            }
            catch { }
            varSocket.Close();
        }

        public IEncryptedSession Session
        {
            get { return varSession; }
        }

        /// <summary>
        /// uint.MaxValue while no one is logged in on this connection.
        /// </summary>
        public uint UserID
        {
            get { return varUserID; }
            set { varUserID = value; }
        }
    }
}
