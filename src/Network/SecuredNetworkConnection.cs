/*
 * Manages a TCP connection to a server whose packets start with a 3-byte header: a big-endian
 * 2-byte body length followed by a code byte. It reassembles incoming packets, sends queued
 * outgoing packets in chunks of at most 2048 bytes, and runs a handshake that sets up an encrypted
 * session. Connect leads to ConnectCallback, which either marks the XOR session type as
 * Established at once or waits for the server's public key, then starts the receive loop.
 * ReceiveCallback hands each complete packet to PacketReady, which either advances the handshake
 * or dispatches the packet by its code byte to registered handlers. varState, the send queue and
 * the handler map are shared between caller and socket threads under varLocker, and Send is
 * accepted only once the state is Established.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Client.Tools;
using Client.Network.Sessions;
using Client.Network.Requests;
using Client.Network.Responses;

namespace Client.Network
{
    class SecuredNetworkConnection
    {  
        public delegate void OnConnectEventHandler(SecuredNetworkConnection sender, OnConnectArg arg);
        public delegate void OnDisconnectEventHandler(SecuredNetworkConnection sender, OnDisconnectArg arg);
        public delegate void OnEstablishEventHandler(SecuredNetworkConnection sender);
        public delegate void OnReceiveEventHandler(SecuredNetworkConnection sender, OnReceiveArg arg);

        /// <summary>
        /// Per-transfer bookkeeping: a receive instance accumulates socket reads in varData and
        /// splits them into packets, reused for every packet on the connection; a send instance
        /// holds one whole outgoing packet in varBuffer and hands it out in chunks.
        /// </summary>
        private class TransferState
        {
            /// <summary>
            /// Caps both the size of a single receive read (the default varBuffer length) and the
            /// size of each send chunk.
            /// </summary>
            private const int MaxChunkSize = 2048;

            Socket varSocket;
            /// <summary>
            /// Receive scratch buffer that each socket read fills; the send constructor replaces it
            /// with the packet being sent.
            /// </summary>
            byte[] varBuffer = new byte[MaxChunkSize];

            /* used to receive a server packet */
            /* room for the largest packet (length field + 3 header bytes) plus one chunk read past its end */
            byte[] varData = new byte[ushort.MaxValue + 3 + MaxChunkSize];
            /// <summary>
            /// varReceived counts bytes accumulated in varData, which can run past the current
            /// packet into the next one; varPacketLength is the full packet length including the
            /// header and is valid only once varHeaderReceived is set.
            /// </summary>
            int varReceived;
            int varPacketLength;

            /* used to send many packets in many chunks */
            int varSent;

            /* used to identify packet header */
            bool varHeaderReceived;

            public TransferState(Socket socket)
            {
                varSocket = socket;
            }

            /// <summary>
            /// Send-side constructor: the packet becomes Buffer, so NextChunk slices the packet
            /// itself and the receive fields stay unused.
            /// </summary>
            public TransferState(Socket socket, byte[] packet)
            {
                varBuffer = packet;
                varSocket = socket;
            }

            /// <summary>
            /// Appends one read to varData and, once at least 3 bytes are present, fixes the packet
            /// length from the header. It returns true only when the whole packet is present; any
            /// surplus bytes belong to the next packet and are fetched through BytesLeft.
            /// </summary>
            public bool EndReceive(int read)                                            // Sums up what we have read and checks if a packet is contained in the varData buffer.
            {                                                                           // varBuffer[] is now copied to varData[]
                Array.Copy(varBuffer, 0, varData, varReceived, read);
                varReceived += read;

                if (!varHeaderReceived)
                {
                    if (varReceived >= 3)
                    {
                        // Byte 0 is the high byte and byte 1 the low byte, and 3 is added so the
                        // length covers the header too; for example 0x01, 0x02 gives 256 + 2 + 3 =
                        // 261.
                        varPacketLength = varData[1];
                        varPacketLength += (ushort)(varData[0] << 8);
                        varPacketLength += 3;
                        varHeaderReceived = true;
                    }

                    return (varHeaderReceived && (varPacketLength <= varReceived));
                }
                else return (varPacketLength <= varReceived);
                                                                                        // returning true if we managed to look at the head of 
                                                                                        // a packet and identify its length and if we have received
                                                                                        // enough bytes so the rest of the packet arrives.
            }

            /// <summary>
            /// Reprocesses the surplus of the previous packet after NewPacket. An empty array
            /// returns false without touching state, which ends the caller's loop. Incomplete
            /// leftovers stay in varData, and later reads are appended after them.
            /// </summary>
            public bool EndReceive(byte[] left)                                         // Same as EndReceive, but takes the bytes left over from the previous packet.
            {                                                                           
                int lenght = left.Length;
                if (lenght == 0) return false;

                Array.Copy(left, 0, varData, varReceived, lenght);
                varReceived += lenght;

                if (!varHeaderReceived)
                {
                    if (varReceived >= 3)
                    {
                        varPacketLength = varData[1];
                        varPacketLength += (ushort)(varData[0] << 8);
                        varPacketLength += 3;
                        varHeaderReceived = true;
                    }

                    return (varHeaderReceived && (varPacketLength <= varReceived));
                }
                else return (varPacketLength <= varReceived);
            }

            /// <summary>
            /// Must run after BytesLeft has been read, because BytesLeft depends on both counters.
            /// varData itself is not cleared, since the next packet is written from index 0.
            /// </summary>
            public void NewPacket()
            {
                // erase previous packet data and length
                varReceived = 0;
                varPacketLength = 0;
                varHeaderReceived = false;
            }

            /// <summary>
            /// Copies up to 2048 bytes starting at varSent without advancing. EndSend advances by
            /// the count the socket reports, so a short send resumes at the right offset; a
            /// 5000-byte packet yields 2048, 2048, 904 and then null.
            /// </summary>
            public byte[] NextChunk()                                                   // Returns the next chunk (at most 2048B) of the buffer.
            {                                                                           // Null if the full buffer has been sent!    

                int left = varBuffer.Length - varSent;

                if (left == 0) return null;     // nothing more left to send

                int bytesNeeded = left < MaxChunkSize ? left : MaxChunkSize;
                byte[] nextChunk = new byte[bytesNeeded];

                Array.Copy(varBuffer, varSent, nextChunk, 0, bytesNeeded);

                return nextChunk;
            }

            public void EndSend(int sent)
            {
                varSent += sent;            // how many bytes were sent
            }

            public Socket Socket
            {
                get
                {
                    return varSocket;
                }
            }

            public byte[] Buffer
            {
                get
                {
                    return varBuffer;
                }
            }

            /// <summary>
            /// Meaningful only after EndReceive has returned true, because it copies the first
            /// varPacketLength bytes of varData.
            /// </summary>
            public byte[] Packet
            {
                get
                {
                    byte[] packet = new byte[varPacketLength];
                    Array.Copy(varData, 0, packet, 0, varPacketLength);

                    return packet;
                }
            }

            /// <summary>
            /// Returns the bytes received past the end of the current packet; for example, 10 bytes
            /// received with a packet length of 8 returns the 2 bytes from index 8.
            /// </summary>
            public byte[] BytesLeft
            {
                get
                {
                    if (varPacketLength == varReceived) return new byte[0];

                    byte[] remain = new byte[varReceived - varPacketLength];
                    Array.Copy(varData, varPacketLength, remain, 0, remain.Length);

                    return remain;
                }
            }
        }

        public byte[] Address
        {
            get
            {
                return varAddress.GetAddressBytes();
            }
        }

        public ushort Port
        {
            get
            {
                return varPort;
            }
        }

        /// <summary>
        /// Read under varLocker because socket callbacks on other threads change varState.
        /// </summary>
        public SecuredNetworkConnectionStates State
        {
            get
            {
                SecuredNetworkConnectionStates c;
                lock (varLocker)
                {
                    c = varState;
                }
                return c;
            }
        }

        public IEncryptedSession Session
        {
            get
            {
                return varSession;
            }
        }

        /// <summary>
        /// Guards varState, varSendingStates and varPacketHandlers, which are touched from both
        /// caller threads and socket callback threads.
        /// </summary>
        object varLocker = new object();
        Socket varSocket;
        IPAddress varAddress;
        ushort varPort = ushort.MaxValue;
        SecuredNetworkConnectionStates varState;
        IEncryptedSession varSession;
        /// <summary>
        /// The type must expose a static CreateInstance(byte[]) method returning IEncryptedSession,
        /// which is called through reflection in ConnectCallback and PacketReady.
        /// </summary>
        Type varSessionType;

        /// <summary>
        /// Passed to CreateInstance only on the XOR path in ConnectCallback; it is null when the
        /// three-argument Create was used.
        /// </summary>
        byte[] varXORSymmetricKey;

        /// <summary>
        /// FIFO of outgoing packets; the head is the one being sent, and it is the only one with a
        /// send in flight.
        /// </summary>
        List<TransferState> varSendingStates = new List<TransferState>();
        /// <summary>
        /// Keyed by the code byte at index 2 of each received packet.
        /// </summary>
        Dictionary<byte, OnReceiveEventHandler> varPacketHandlers = new Dictionary<byte, OnReceiveEventHandler>();

        /// <summary>
        /// Set only while the public Disconnect() runs, so that a locally requested close does not
        /// raise OnDisconnect.
        /// </summary>
        bool varExternalClose;                      // due to our method of determining whether a Disconnect() was local or remote ... (sigh)

        public event OnConnectEventHandler OnConnect;
        public event OnDisconnectEventHandler OnDisconnect;
        public event OnEstablishEventHandler OnEstablish;

        /// <summary>
        /// Private; instances are built through Create, and nothing connects until Connect is
        /// called.
        /// </summary>
        private SecuredNetworkConnection(byte[] ip, ushort port, Type type) // one constructor
        {
            varPort = port;
            varAddress = new IPAddress(ip);
            varSessionType = type;
        }

        public static SecuredNetworkConnection Create(byte[] ip, ushort port, Type type)
        {
            return new SecuredNetworkConnection(ip, port, type);
        }

        public static SecuredNetworkConnection Create(byte[] ip, ushort port, Type type, byte[] symmetrickey)
        {
            return new SecuredNetworkConnection(ip, port, type) { varXORSymmetricKey = symmetrickey };
        }                       // creates a connection with a symmetrickey

        /// <summary>
        /// Creates a fresh TCP socket on each call and disables Nagle so that small packets go out
        /// immediately. The state is set to Connecting before BeginConnect so that callbacks see
        /// it. A synchronous failure is logged, the connection is disconnected, and the exception
        /// is rethrown.
        /// </summary>
        public void Connect()   // this starts the connection procedure and tells varSocket to BeginConnect
        {
            varSocket = new Socket(varAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            varSocket.NoDelay = true;

            lock (varLocker)
            {
                varState = SecuredNetworkConnectionStates.Connecting;
            }

            try
            {
                varSocket.BeginConnect(varAddress, varPort, new AsyncCallback(ConnectCallback), varSocket);
                                                        // Async: Connects to remote endpoint, then calls ConnectCallback in the end.
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(varSocket);
                throw e;
            }
        }

        /// <summary>
        /// Runs on a socket thread once the connect attempt ends. A failed EndConnect closes the
        /// socket, and socket.Connected then decides the resulting state.
        /// </summary>
        private void ConnectCallback(IAsyncResult result)
        {
            // after the actual connecting is done by the Socket
           
            Socket socket = result.AsyncState as Socket;
            try
            {
                socket.EndConnect(result);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                socket.Close();
            }

            // The XOR session type skips the key exchange and is Established immediately; any
            // other type goes to RetrievingPublicKey and waits for the server's public key packet.
            bool xor = varSessionType.Name == "XOREncryptedSession";
            SecuredNetworkConnectionStates c = SecuredNetworkConnectionStates.Disconnected;

            lock (varLocker)
            {
                varState = socket.Connected ? (xor ? SecuredNetworkConnectionStates.Established : SecuredNetworkConnectionStates.RetrievingPublicKey)
                                            : SecuredNetworkConnectionStates.Disconnected;
                c = varState;
            }

            // check if the connection is still established or has gone over to the "disconnected" state.
            // check if the encryption session was established.
            if (c != SecuredNetworkConnectionStates.Established)
            {                                       // if the session is not established (yet)
                if (OnConnect != null)
                {
                    // OnConnect reports both a failure and a successful connect that is still
                    // awaiting the handshake. Events are raised with BeginInvoke, so handlers do
                    // not block the socket thread.
                    OnConnect.BeginInvoke(this, new OnConnectArg(socket.Connected, socket.Connected ? "Success." : "Connection atempt failed."), null, null);
                }
            } else
            {                                       // if the session (with the server) was established.
                // On the XOR path, the session is built from the symmetric key given to Create.
                MethodInfo m = varSessionType.GetMethod("CreateInstance", new Type[] { typeof(byte[]) });
                varSession = m.Invoke(null, new object[] { varXORSymmetricKey }) as IEncryptedSession;

                if (OnEstablish != null)
                {
                    OnEstablish.BeginInvoke(this, null, null);
                }
            }

            // start receiving from the endpoint
            try
            {                                   
                // One receive TransferState is created here and reused for the life of the
                // connection.
                if (socket.Connected) BeginReceive(new TransferState(socket));
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(socket);
            }
        }

        private void BeginReceive(TransferState state)
        {
            state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
        }

        /// <summary>
        /// Reassembles packets from each read and re-arms the receive only after every complete
        /// packet in the buffer has been handled, which keeps packets in order on a single callback
        /// chain.
        /// </summary>
        private void ReceiveCallback(IAsyncResult result)
        {
            TransferState state = result.AsyncState as TransferState;
            Socket socket = state.Socket;

            try
            {
                lock (varLocker)
                {
                    // After a disconnect, any pending callback stops here without re-arming the
                    // receive.
                    if (varState == SecuredNetworkConnectionStates.Disconnected) return;
                }

                SocketError error;
                int read = socket.EndReceive(result, out error);

                // A read of 0 bytes means the remote side closed the stream.
                if (read > 0)
                {
                    byte[] newPacket = null;

                    // For example, a read that holds two whole packets and part of a third
                    // dispatches two packets, then the empty-or-partial leftover check ends the
                    // loop while the partial bytes stay in varData.
                    if (state.EndReceive(read))
                    {
                        newPacket = state.Packet;
                        do
                        {
                            PacketReady(newPacket);

                            byte[] left = state.BytesLeft;

                            state.NewPacket();

                            if (!state.EndReceive(left)) break;

                            newPacket = state.Packet;
                        }
                        while (true);
                    }

                    BeginReceive(state);
                }
                else
                {
                    Disconnect(socket);
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(socket);
            }
        }

        /// <summary>
        /// Throws unless the connection is Established. The packet is encrypted with the session
        /// and its Data is queued. Any failure disconnects and rethrows.
        /// </summary>
        public void Send(PacketOut packet)
        {
            if (State != SecuredNetworkConnectionStates.Established)
            {
                throw new Exception("Connection is not established yet.");
            }
            try
            {
                packet.Encrypt(varSession);
                TransferState state = new TransferState(varSocket, packet.Data);
                BeginSend(state);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(varSocket);
                throw e;
            }
        }

        /// <summary>
        /// Appends the packet to the queue and starts sending only when it is the sole entry.
        /// Otherwise SendCallback picks it up after the earlier packets finish, so packets never
        /// interleave on the stream.
        /// </summary>
        private void BeginSend(TransferState state)
        {
            int count = 0;

            lock (varLocker)
            {
                varSendingStates.Add(state);
                count = varSendingStates.Count;
            }

            if (count == 1)
            {
                TransferState top = null;
                lock (varLocker)
                {
                    top = varSendingStates[0];
                }

                byte[] next = top.NextChunk();
                if (next != null)
                {
                    top.Socket.BeginSend(next, 0, next.Length, SocketFlags.None, new AsyncCallback(SendCallback), top);
                }
            }
        }

        private void SendCallback(IAsyncResult result)
        {
            TransferState state = result.AsyncState as TransferState;
            Socket socket = state.Socket;

            try
            {
                SocketError error;
                int sent = socket.EndSend(result, out error);
                // Any socket error ends the connection instead of retrying.
                if (error != SocketError.Success)
                {
                    Disconnect(socket);
                    return;
                }

                // Advances by the bytes actually sent before asking for the next chunk, so partial
                // sends are continued.
                state.EndSend(sent);

                byte[] next = state.NextChunk();

                if (next != null)
                {
                    state.Socket.BeginSend(next, 0, next.Length, SocketFlags.None, new AsyncCallback(SendCallback), state);
                }
                else
                {
                    TransferState top = null;
                    lock (varLocker)
                    {
                        // The finished packet is dropped from the head, and the next queued
                        // packet, if any, starts on the same callback chain.
                        varSendingStates.RemoveAt(0);
                        if (varSendingStates.Count > 0) top = varSendingStates[0];
                    }

                    if (top != null)
                    {
                        next = top.NextChunk();
                        if (next != null)
                        {
                            top.Socket.BeginSend(next, 0, next.Length, SocketFlags.None, new AsyncCallback(SendCallback), top);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(socket);
            }
        }

        /// <summary>
        /// Local close: varExternalClose suppresses OnDisconnect during the call.
        /// </summary>
        public void Disconnect()
        {
            // external call; the flag is cleared here too, in case the connection had already dropped
            varExternalClose = true;
            Disconnect(varSocket);
            varExternalClose = false;
        }

        private void Disconnect(Socket socket)
        {
            lock (varLocker)
            {
                // Only the first caller moves the state to Disconnected and closes the socket;
                // later calls from racing callbacks return here.
                if (varState == SecuredNetworkConnectionStates.Disconnected) return;
                varState = SecuredNetworkConnectionStates.Disconnected;
            }

            // try to disconnect
            try
            {
                // Errors are ignored because the socket may already be closed or never connected.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            catch
            {
            }

            // notify about disconnect
            if (OnDisconnect != null && !varExternalClose)
            {
                // Raised for closes detected by callbacks or errors, not for the public
                // Disconnect().
                OnDisconnect.BeginInvoke(this, new OnDisconnectArg("Connection closed."), null, null);
            }

            varExternalClose = false;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the code is already registered. The code is
        /// cast to byte to match packet[2].
        /// </summary>
        public void RegisterPacketHandler(ResponsePacketCodes code, OnReceiveEventHandler handler)
        {
            lock (varLocker)
            {
                varPacketHandlers.Add((byte)code, handler);
            }
        }

        /// <summary>
        /// Routes a complete packet by the current state: handshake packets advance the key
        /// exchange, and Established packets go to handlers.
        /// </summary>
        private void PacketReady(byte[] packet)
        {
            if (State == SecuredNetworkConnectionStates.Established)
            {
                if (packet.Length < 3)
                {
                    SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Error, packet length is lesser then HeaderLength.");
                    Disconnect(varSocket);
                }

                OnReceiveEventHandler handler = null;
                lock (varLocker)
                {
                    // Packets whose code has no handler are ignored.
                    varPacketHandlers.TryGetValue(packet[2], out handler);
                }

                if (handler != null)
                {
                    // The handler runs synchronously on the receive thread, so the next read is
                    // not issued until it returns.
                    handler(this, new OnReceiveArg(packet, varSession));
                }
            }
            else if (State == SecuredNetworkConnectionStates.RetrievingPublicKey)
            {
                // try to create a session
                PublicKeyResponse commandPublicKey = new PublicKeyResponse(packet); // Create a response from the packet.

                // The session is built from the server's public key, then the symmetric key it
                // encrypts is sent back.
                MethodInfo m = varSessionType.GetMethod("CreateInstance", new Type[] { typeof(byte[]) });
                varSession = m.Invoke(null, new object[] { commandPublicKey.PublicKey }) as IEncryptedSession;
                 
                SymmetricKeySignatureRequest requestSymmetricKeySignature = new SymmetricKeySignatureRequest(varSession.EncryptSymmetricKey());
                TransferState stateSymmetricKeySignature = new TransferState(varSocket, requestSymmetricKeySignature.Data);

                // The state moves on before the request is queued, so the server's reply is routed
                // to the signature branch.
                lock (varLocker)
                {
                    varState = SecuredNetworkConnectionStates.RetrievingSymetricKeySignature;
                }

                BeginSend(stateSymmetricKeySignature);
            }
            else if (State == SecuredNetworkConnectionStates.RetrievingSymetricKeySignature)
            {
                SymmetricKeySignatureResponse responseSymmetricKeySignature = new SymmetricKeySignatureResponse(packet);
                // Any exception thrown here propagates to ReceiveCallback, which logs it and
                // disconnects.
                varSession.CheckSymmetricKeySignature(responseSymmetricKeySignature.Signature);

                OKSignatureRequest requestOK = new OKSignatureRequest(varSession);
                TransferState stateOK = new TransferState(varSocket, requestOK.Data);

                // The state becomes Established before the OK request and the OnEstablish event,
                // so Send calls made from OnEstablish handlers pass the state check.
                lock (varLocker)
                {
                    varState = SecuredNetworkConnectionStates.Established;
                }

                BeginSend(stateOK);

                if (OnEstablish != null)
                {
                    OnEstablish.BeginInvoke(this, null, null);
                }
            }
        }
    }
}
