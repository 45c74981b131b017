// Stands in for the chat server that can't be had: its stream relay, which passes a provider's
// Ogg pages on to the readers of that stream.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Client.Network;

namespace NorlarixServer
{
    /// <summary>
    /// One live provider: its socket, its two header pages once sent, and its readers.
    /// </summary>
    class Provider
    {
        private Socket varSocket;
        private List<Socket> varReaders = new List<Socket>();
        private byte[] varHeaders;
        private bool varClosed;

        public Provider(Socket socket)
        {
            varSocket = socket;
        }

        public Socket Socket
        {
            get { return varSocket; }
        }

        public List<Socket> Readers
        {
            get { return varReaders; }
        }

        /// <summary>
        /// Null until the provider has sent them.
        /// </summary>
        public byte[] Headers
        {
            get { return varHeaders; }
            set { varHeaders = value; }
        }

        public bool Closed
        {
            get { return varClosed; }
            set { varClosed = value; }
        }
    }

    /// <summary>
    /// A connection's first packet is InitStream: a provider (with the stream id the chat server gave it)
    /// or a reader (with the provider's user id). The table and each provider have their own lock, never held together.
    /// </summary>
    class Relay
    {
        private const int MinOggHeaderSize = 27;

        private ChatServer varServer;
        private object varLocker = new object();
        private Dictionary<ulong, Provider> varProviders = new Dictionary<ulong, Provider>();   // user id and stream type -> provider

        public Relay(ChatServer server)
        {
            varServer = server;
        }

        private static ulong Key(uint userid, StreamTypes type)
        {
            return ((ulong)userid << 32) | (uint)type;
        }

        public void Run(Socket socket)
        {
            socket.NoDelay = true;
            NetworkStream stream = new NetworkStream(socket, false);
            try
            {
                Packet init = Packet.Read(stream);
                if (init.Code != (byte)RequestPacketCodes.InitStream)
                    throw new Exception("InitStream expected.");

                ClientType client = (ClientType)init.ReadInt();
                if (client == ClientType.StreamProvider)
                {
                    uint userid = init.ReadInt();
                    init.ReadNumber(8);     // chat id
                    uint streamid = init.ReadInt();
                    StreamTypes type = (StreamTypes)init.ReadInt();

                    if (!varServer.IsStream(userid, type, streamid))
                        throw new Exception("No such stream.");
                    RunProvider(socket, stream, userid, type);
                }
                else if (client == ClientType.StreamReader)
                {
                    init.ReadInt();         // reader's own user id
                    uint providerid = init.ReadInt();
                    init.ReadNumber(8);     // chat id
                    StreamTypes type = (StreamTypes)init.ReadInt();

                    RunReader(socket, providerid, type);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Stream " + exc.Message);
            }

            Close(socket);
        }

        /// <summary>
        /// The provider first sends its two header pages as one frame with a 2-byte length, then bare pages.
        /// When it goes, its readers are closed.
        /// </summary>
        private void RunProvider(Socket socket, NetworkStream stream, uint userid, StreamTypes type)
        {
            Provider provider = new Provider(socket);
            Provider old;
            lock (varLocker)
            {
                varProviders.TryGetValue(Key(userid, type), out old);
                varProviders[Key(userid, type)] = provider;
            }
            if (old != null) Close(old.Socket);

            try
            {
                byte[] length = Packet.ReadBytes(stream, 2);
                byte[] headers = Packet.ReadBytes(stream, (length[0] << 8) | length[1]);
                lock (provider)
                {
                    provider.Headers = headers;
                    foreach (Socket reader in provider.Readers)
                        Write(reader, headers);
                }

                while (true)
                {
                    byte[] header = Packet.ReadBytes(stream, MinOggHeaderSize);
                    byte[] segments = Packet.ReadBytes(stream, header[26]);
                    int bodylength = 0;
                    foreach (byte segment in segments)
                        bodylength += segment;
                    byte[] body = Packet.ReadBytes(stream, bodylength);

                    byte[] page = new byte[header.Length + segments.Length + body.Length];
                    header.CopyTo(page, 0);
                    segments.CopyTo(page, header.Length);
                    body.CopyTo(page, header.Length + segments.Length);

                    lock (provider)
                    {
                        foreach (Socket reader in provider.Readers)
                            Write(reader, page);
                    }
                }
            }
            finally
            {
                lock (varLocker)
                {
                    if (varProviders.ContainsKey(Key(userid, type)) && varProviders[Key(userid, type)] == provider)
                        varProviders.Remove(Key(userid, type));
                }
                lock (provider)
                {
                    provider.Closed = true;
                    foreach (Socket reader in provider.Readers)
                        Close(reader);
                    provider.Readers.Clear();
                }
            }
        }

        /// <summary>
        /// A reader gets the header pages, then the live pages. The provider gets the control byte 1 when
        /// its first reader joins and 0 when its last one leaves.
        /// </summary>
        private void RunReader(Socket socket, uint providerid, StreamTypes type)
        {
            Provider provider;
            lock (varLocker)
            {
                if (!varProviders.TryGetValue(Key(providerid, type), out provider))
                    throw new Exception("No provider for this stream.");
            }

            lock (provider)
            {
                if (provider.Closed) return;
                if (provider.Headers != null) Write(socket, provider.Headers);
                provider.Readers.Add(socket);
                if (provider.Readers.Count == 1) Write(provider.Socket, new byte[] { 1 });
            }

            try
            {
                // A reader sends nothing more; reading only tells when it goes.
                while (socket.Receive(new byte[256]) > 0) { }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }

            lock (provider)
            {
                if (provider.Readers.Remove(socket) && provider.Readers.Count == 0 && !provider.Closed)
                    Write(provider.Socket, new byte[] { 0 });
            }
        }

        /// <summary>
        /// The chat server removed the stream: its provider connection is closed, and with it its readers.
        /// </summary>
        public void CloseProvider(uint userid, StreamTypes type)
        {
            Provider provider;
            lock (varLocker)
            {
                varProviders.TryGetValue(Key(userid, type), out provider);
            }
            if (provider != null) Close(provider.Socket);
        }

        /// <summary>
        /// A failed write closes that socket, which ends its own thread.
        /// </summary>
        private static void Write(Socket socket, byte[] data)
        {
            try
            {
                socket.Send(data);
            }
            catch
            {
                Close(socket);
            }
        }

        /// <summary>
        /// Shut down first, so that a thread blocked reading the socket wakes.
        /// </summary>
        private static void Close(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch { }
            socket.Close();
        }
    }
}
