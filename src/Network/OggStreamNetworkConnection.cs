/*
 * Connects to an Ogg stream server over TCP, sends byte pages in chunks, and receives either
 * single-byte control codes or whole Ogg pages, depending on the client type set by InitStream.
 * Connect starts an async connect. ConnectCallback marks the state Established, creates an XOR
 * session and starts the receive loop. ReceiveCallback reassembles pages in one TransferState and
 * raises OnReceive with an unmanaged copy of each page. Send queues a TransferState in
 * varSendingStates; only the head is on the wire, and SendCallback starts the next entry once the
 * head is exhausted. varLocker guards the state, the queue and the handler lists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Runtime.InteropServices;

using Client.Tools;
using Client.Network.Sessions;
using Client.Network.Requests;

namespace Client.Network
{
    public class OggStreamNetworkConnection
    {
        /// <summary>
        /// One class serves two roles. For receiving, varBuffer is the socket read buffer and
        /// varData assembles the page. For sending, varBuffer holds the whole packet and varSent is
        /// the offset already sent.
        /// </summary>
        private class TransferState
        {
            /// <summary>
            /// An Ogg page header has 27 fixed bytes. The last of them, at index 26, is the number
            /// of segment-table entries that follow.
            /// </summary>
            public const ushort MinOggHeaderSize = 27;
            private const int MaxChunkSize = 2048;

            #region Members
            private Socket varSocket = null;
            private byte[] varBuffer = new byte[MaxChunkSize];
            /// <summary>
            /// A page is at most 27 + 255 + 255*255 = 65307 bytes, which fits in ushort.MaxValue.
            /// One extra read of up to 2048 bytes can land after an unfinished page without
            /// overrunning the array.
            /// </summary>
            private byte[] varData = new byte[ushort.MaxValue + MaxChunkSize]; //largest page plus one chunk read past its end
            private int varReceived = 0;
            private ushort varPacketLength = 0;
            private int varSent = 0;

            private ushort varHeaderLength = 0; //full length of page header with segments
            private ushort varBodyLength = 0; //full length of page body

            private bool varHeaderReceived = false; //true if page header was received
            #endregion

            #region Constructor
            public TransferState(Socket socket)
            {
                varSocket = socket;
            }

            public TransferState(Socket socket, byte[] packet)
            {
                varBuffer = packet;
                varSocket = socket;
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Returns false once index reaches the byte count of this read, which ends the
            /// caller's loop. Otherwise it yields the byte at index; control is 255 only when no
            /// byte is left.
            /// </summary>
            public bool EndReceiveControlPacket(int read, int index, out byte control)
            {
                control = 255;
                if(index >= read)
                {
                   return false; 
                }

                control = varBuffer[index];

                return true;
            }

            /// <summary>
            /// Appends the new bytes after those already held. Until the header is complete,
            /// OnOggPageHeader returns 0 and this returns false. Example: 10 segments of 255 give a
            /// 37-byte header and a 2550-byte body, so the method returns true only once 2587 bytes
            /// are held.
            /// </summary>
            public bool EndReceive(int read)
            {
                Array.Copy(varBuffer, 0, varData, varReceived, read);
                varReceived += read;

                if(!varHeaderReceived) //waiting for 26 bytes of header and until number of segments
                {
                    varPacketLength = OnOggPageHeader(varData);

                    return ((varHeaderReceived == true) && (varPacketLength <= varReceived));
                }

                return (varPacketLength <= varReceived);
            }

            /// <summary>
            /// Feeds the bytes that followed the previous page into a freshly reset state. An empty
            /// array returns false at once, which stops ReceiveCallback's delivery loop.
            /// </summary>
            public bool EndReceive(byte[] left)
            {
                int count = left.Length;
                if(count == 0)
                {
                    return false;
                }

                Array.Copy(left, 0, varData, varReceived, count);
                varReceived += count;

                if(!varHeaderReceived) //waiting for 26 bytes of header and until number of segments
                {
                    varPacketLength = OnOggPageHeader(varData);

                    return ((varHeaderReceived == true) && (varPacketLength <= varReceived));
                }
                else
                {
                    return (varPacketLength <= varReceived);
                }
            }

            /// <summary>
            /// Restarts assembly at offset 0 of varData. Callers must read BytesLeft first, because
            /// BytesLeft uses varReceived and varPacketLength.
            /// </summary>
            public void NewPacket()
            {
                varReceived = 0;
                varPacketLength = 0;
                varHeaderLength = 0;
                varBodyLength = 0;
                varHeaderReceived = false;
            }

            /// <summary>
            /// Copies up to 2048 bytes starting at varSent but does not advance it; EndSend
            /// advances by the count the socket actually reported. Returns null when everything is
            /// sent, or at once for an empty packet.
            /// </summary>
            public byte[] NextChunk()
            {
                int left = varBuffer.Length - varSent;
                if(left == 0)
                {
                    return null;
                }

                int count = (left < MaxChunkSize) ? left : MaxChunkSize;
                byte[] result = new byte[count];
                Array.Copy(varBuffer, varSent, result, 0, count);

                return result;                
            }

            public void EndSend(int sent)
            {
                varSent += sent;
            }
            #endregion

            #region Private Methods
            //returns packet length if last 4 bytes of header are read (CapturePattern)
            //otherwise returns 0
            private ushort OnOggPageHeader(byte[] buffer)
            {
                // Returns 0 at both early exits, so EndReceive keeps waiting and varHeaderReceived
                // stays false.
                if (varReceived < MinOggHeaderSize)
                {
                    //not enough bytes for mandatory header section
                    return 0;
                }

                byte segments = buffer[26];
                varHeaderLength = (ushort) (MinOggHeaderSize + segments);
                varBodyLength = 0;

                if (varReceived < varHeaderLength)
                {
                    //not enough bytes for header and number of segments
                    return 0;
                }

                // The body length is the sum of the segment-table bytes. At most 255 * 255 = 65025
                // fits in ushort.
                for (int i = MinOggHeaderSize; i < (MinOggHeaderSize + segments); i++)
                {
                    varBodyLength += buffer[i]; //sum of segments length -> page body size in bytes
                }

                varHeaderReceived = true;
                return (ushort) (varHeaderLength + varBodyLength); //total page size in bytes
            }
            #endregion

            #region Properties
            public Socket Socket
            {
                get { return varSocket; }
            }

            public byte[] Buffer
            {
                get { return varBuffer; }
            }

            /// <summary>
            /// Every read allocates a new CoTaskMem block holding varPacketLength bytes, so it is
            /// read once per page. The receiver of the pointer owns the block.
            /// </summary>
            public IntPtr Packet
            {
                get
                {
                    IntPtr packet = Marshal.AllocCoTaskMem((int) varPacketLength);
                    Marshal.Copy(varData, 0, packet, (int) varPacketLength);
                    return packet;
                }
            }

            public ushort HeaderLength
            {
                get { return varHeaderLength; }
            }

            public ushort BodyLength
            {
                get { return varBodyLength; }
            }

            /// <summary>
            /// Returns the bytes past the current page. Example: 3000 bytes held and a 2587-byte
            /// page leave 413 bytes, which start the next page.
            /// </summary>
            public byte[] BytesLeft
            {
                get
                {
                    if(varPacketLength == varReceived)
                    {
                        return new byte[0];
                    }

                    byte[] result = new byte[varReceived - varPacketLength];
                    Array.Copy(varData, (int) varPacketLength, result, 0, result.Length);

                    return result;
                }
            }
            #endregion
        }

        #region Members

        private Socket varSocket = null;
        private IPAddress varAddress = null;
        private ushort varPort = ushort.MaxValue;
        /// <summary>
        /// Sent to the server in InitStream's request.
        /// </summary>
        private uint varStreamID = uint.MaxValue;
        private OggStreamNetworkConnectionStates varState = OggStreamNetworkConnectionStates.Disconnected;
        private Object varLocker = new Object();
        private IEncryptedSession varSession = null;    //session instance
        /// <summary>
        /// Passed to XOREncryptedSession.CreateInstance when the connection is established.
        /// </summary>
        private byte[] varXORSymmetricKey = null;       //XOR shared symmetric key
        /// <summary>
        /// A FIFO of pending sends. Index 0 is the one being written, and it is removed only in
        /// SendCallback once its buffer is exhausted.
        /// </summary>
        private List<TransferState> varSendingStates = new List<TransferState>();
        /// <summary>
        /// Chooses how ReceiveCallback parses incoming bytes. StreamProvider means control bytes;
        /// anything else means Ogg pages.
        /// </summary>
        private ClientType varClientType = ClientType.Undefined;
        private OnDisconnectEventHandler varOnDisconnect = null;
        private OnEstablishEventHandler varOnEstablish = null;
        private OnReceiveEventHandler varOnReceive = null;
        private OnNetworkNotify varOnControlPacket = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Private, so instances are built only through the Create overloads.
        /// </summary>
        private OggStreamNetworkConnection(byte[] ip, ushort port)
        {
            varPort = port;
            varAddress = new IPAddress(ip);
        }
        #endregion

        #region Events
        public event OnDisconnectEventHandler OnDisconnect
        {
            add
            {
                lock (varLocker)
                {
                    varOnDisconnect += value;
                }
            }

            remove
            {
                lock (varLocker)
                {
                    varOnDisconnect -= value;
                }
            }
        }

        public event OnEstablishEventHandler OnEstablish
        {
            add
            {
                lock (varLocker)
                {
                    varOnEstablish += value;
                }
            }

            remove
            {
                lock (varLocker)
                {
                    varOnEstablish -= value;
                }
            }

        }

        public event OnReceiveEventHandler OnReceive
        {
            add
            {
                lock (varLocker)
                {
                    varOnReceive += value;
                }
            }

            remove
            {
                lock (varLocker)
                {
                    varOnReceive -= value;
                }
            }
        }

        /// <summary>
        /// Raised once for every byte received while the client type is StreamProvider.
        /// </summary>
        public event OnNetworkNotify OnControlPacket
        {
            add
            {
                lock (varLocker)
                {
                    varOnControlPacket += value;
                }
            }
            remove
            {
                lock (varLocker)
                {
                    varOnControlPacket -= value;
                }
            }
        }
        #endregion

        #region Private Methods
        private void ControlPacketReceived(byte control)
        {
            if (State == OggStreamNetworkConnectionStates.Established)
            {
                if (varOnControlPacket != null)
                {
                    varOnControlPacket(control);
                }
            }
        }

        /// <summary>
        /// If a handler exists, ownership of the unmanaged block passes to it. Otherwise the block
        /// is freed here, so it never leaks when the connection is not Established.
        /// </summary>
        private void PacketReady(IntPtr handle, ushort hlength, ushort blength)
        {
            if (State == OggStreamNetworkConnectionStates.Established)
            {
                if (varOnReceive != null)
                {
                    varOnReceive(this, new OnReceiveOggArg(handle, hlength, blength));
                    return;
                }
            }
            Marshal.FreeCoTaskMem(handle);
        }

        /// <summary>
        /// Checking and setting Disconnected under the lock lets only the first caller close the
        /// socket and raise OnDisconnect. Errors from Shutdown or Close are swallowed, and the
        /// event is raised outside the lock.
        /// </summary>
        private void Disconnect(Socket socket)
        {
            lock (varLocker)
            {
                if (varState == OggStreamNetworkConnectionStates.Disconnected)
                {
                    return;
                }
                varState = OggStreamNetworkConnectionStates.Disconnected;
            }

            try
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            catch
            {
            }

            if (varOnDisconnect != null)
            {
                varOnDisconnect(this, new OnDisconnectArg("Connection closed."));
            }
        }

        /// <summary>
        /// Reads at most 2048 bytes into the state's own buffer; the same state comes back in
        /// ReceiveCallback.
        /// </summary>
        private void BeginReceive(TransferState state)
        {
            state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ReceiveCallback, state);
        }

        /// <summary>
        /// Only the caller whose Add makes the queue length 1 starts writing. Later entries wait
        /// for SendCallback to reach them, so at most one send is outstanding and pages cannot
        /// interleave on the socket.
        /// </summary>
        private void BeginSend(TransferState state)
        {
            int sendingStates = 0;
            lock (varLocker)
            {
                varSendingStates.Add(state);
                sendingStates = varSendingStates.Count;
            }

            if (sendingStates == 1) //first time push - actually send, send goes on till the end (callback)
            {
                TransferState send = null;
                lock (varLocker)
                {
                    send = varSendingStates[0]; //dont touch varListStates via enumerator (otherwise exception)
                }
                byte[] chunk = send.NextChunk();
                if (chunk != null)
                {
                    send.Socket.BeginSend(chunk, 0, chunk.Length, SocketFlags.None, SendCallback, send);
                }
            }
            return;
        }
        #endregion

        #region Callbacks
        //On socket connected [State: AsyncCallback]; a failed connect goes to Disconnect
        private void ConnectCallback(IAsyncResult result)
        {
            // The state object is the socket that Connect passed to BeginConnect.
            Socket client = result.AsyncState as Socket;

            try
            {
                client.EndConnect(result);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }

            // A failed EndConnect is only logged, so this check routes the failure to Disconnect,
            // which raises OnDisconnect.
            if (!client.Connected)
            {
                Disconnect(client);
                return;
            }

            lock (varLocker)
            {
                varState = OggStreamNetworkConnectionStates.Established;
            }
            varSession = XOREncryptedSession.CreateInstance(varXORSymmetricKey);
            if (varOnEstablish != null)
            {
                // Invoked asynchronously, so the handler does not delay starting the receive loop.
                varOnEstablish.BeginInvoke(this, null, null);
            }
            try
            {
                if (client.Connected)
                {
                    BeginReceive(new TransferState(client));
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(client);
            }
        }

        //On receive [State: AsyncCallback] Note: no need in REAL exceptions/error handling
        private void ReceiveCallback(IAsyncResult result)
        {
            TransferState state = result.AsyncState as TransferState;
            Socket socket = state.Socket;
            try
            {
                lock (varLocker)
                {
                    // A callback that completes after Disconnect returns without touching the
                    // closed socket.
                    if (varState == OggStreamNetworkConnectionStates.Disconnected)
                    {
                        return; //state destroyed
                    }
                }

                SocketError error;
                int read = socket.EndReceive(result, out error);

                // A read of 0 means the remote side closed the connection.
                if (read > 0) //if disconnect - no 0
                {
                    if (varClientType == ClientType.StreamProvider)
                    {
                        byte control = 0;
                        // Every byte in this read becomes a separate control notification.
                        // NewPacket then clears the counters, which this path never fills.
                        for (int i = 0; state.EndReceiveControlPacket(read, i, out control); i++)
                        {
                            ControlPacketReceived(control);
                        }
                        state.NewPacket();
                    }
                    else
                    {
                        IntPtr packet = IntPtr.Zero;
                        ushort hlength = 0;
                        ushort blength = 0;

                        // A single read can finish one page and hold further pages. Each pass
                        // delivers a page, takes the bytes after it, resets, and feeds those bytes
                        // back in. The loop ends when the remainder is empty or still incomplete;
                        // in that case the remainder stays in varData for the next read.
                        if (state.EndReceive(read)) //if at least one packet is full
                        {
                            packet = state.Packet;
                            hlength = state.HeaderLength;
                            blength = state.BodyLength;

                            while (true)
                            {
                                PacketReady(packet, hlength, blength);

                                byte[] bytesLeft = state.BytesLeft;

                                state.NewPacket();

                                if (!state.EndReceive(bytesLeft))
                                {
                                    break;
                                }

                                packet = state.Packet;
                                hlength = state.HeaderLength;
                                blength = state.BodyLength;
                            }
                        }
                    }

                    // Rearms with the same state, so a partially received page survives across
                    // reads.
                    BeginReceive(state);
                }
                else//remote connection was lost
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

        //On send [State: AsyncCallback] Note: no need in REAL exceptions/error handling
        private void SendCallback(IAsyncResult result)
        {
            TransferState state = result.AsyncState as TransferState;
            Socket socket = state.Socket;

            try
            {
                SocketError error;
                int sent = socket.EndSend(result, out error);
                // Any socket error ends the connection rather than retrying.
                if (error != SocketError.Success)
                {
                    Disconnect(socket);
                    return;
                }

                state.EndSend(sent);

                byte[] chunk = state.NextChunk();
                if (chunk != null)
                {
                    state.Socket.BeginSend(chunk, 0, chunk.Length, SocketFlags.None, SendCallback, state);
                }
                else //sent everything in the buffer - preserve, send from front
                {
                    TransferState send = null;

                    lock (varLocker)
                    {
                        // The finished head is removed under the lock. The new head, if any, is
                        // started outside the lock.
                        varSendingStates.RemoveAt(0);

                        if (varSendingStates.Count > 0)
                        {
                            send = varSendingStates[0];
                        }
                    }

                    if (send != null)
                    {
                        chunk = send.NextChunk();

                        if (chunk != null)
                        {
                            send.Socket.BeginSend(chunk, 0, chunk.Length, SocketFlags.None, SendCallback, send);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(socket);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Leaves the symmetric key null; the four-argument overload sets it.
        /// </summary>
        public static OggStreamNetworkConnection Create(byte[] ip, ushort port, uint streamid)
        {
            return new OggStreamNetworkConnection(ip, port) { varStreamID = streamid };
        }

        public static OggStreamNetworkConnection Create(byte[] ip, ushort port, uint streamid, byte[] symmetrickey)
        {
            return new OggStreamNetworkConnection(ip, port)
            {
                varXORSymmetricKey = symmetrickey,
                varStreamID = streamid
            };
        }

        /// <summary>
        /// Creates a new socket on each call. NoDelay disables Nagle buffering so small pages go
        /// out immediately. The state is Connecting before BeginConnect, and a synchronous failure
        /// disconnects and rethrows.
        /// </summary>
        public void Connect()
        {
            varSocket = new Socket(varAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            varSocket.NoDelay = true;
            lock (varLocker)
            {
                varState = OggStreamNetworkConnectionStates.Connecting;
            }

            try
            {
                varSocket.BeginConnect(varAddress, varPort, ConnectCallback, varSocket);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
                Disconnect(varSocket);
                throw e;
            }
        }

        /// <summary>
        /// Silently drops the page unless Established. The array is kept by reference, not copied,
        /// so the caller must not change it until it is sent.
        /// </summary>
        public void Send(byte[] page)
        {
            if (State != OggStreamNetworkConnectionStates.Established)
            {
                return;
            }
            try
            {
                TransferState state = new TransferState(varSocket, page);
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
        /// Sets the client type before sending, so parsing mode matches the request. It has no
        /// effect on the server unless the connection is already Established, because Send drops
        /// the request otherwise.
        /// </summary>
        public void InitStream(ClientType client, uint providerid, ulong chatid, StreamTypes type)
        {
            varClientType = client;
            InitStreamRequest req = new InitStreamRequest(client, providerid, chatid, varStreamID, type);

            Send(req.Data);
        }

        public void Disconnect()
        {
            Disconnect(varSocket);
        }
        #endregion

        #region Properties
        public byte[] Address
        {
            get { return varAddress.GetAddressBytes(); }
        }

        public ushort Port
        {
            get { return varPort; }
        }

        public OggStreamNetworkConnectionStates State
        {
            get
            {
                OggStreamNetworkConnectionStates result;
                lock (varLocker)
                {
                    result = varState;
                }
                return result;
            }
        }
        #endregion

        #region EventHandlers
        public delegate void OnDisconnectEventHandler(OggStreamNetworkConnection sender, OnDisconnectArg arg);
        public delegate void OnEstablishEventHandler(OggStreamNetworkConnection sender);
        public delegate void OnReceiveEventHandler(OggStreamNetworkConnection sender, OnReceiveOggArg arg);
        #endregion

    }
}
