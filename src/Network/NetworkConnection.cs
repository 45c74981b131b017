/*
 * Defines the argument objects handed to connection event handlers: a connect result with a
 * message, a disconnect message, received bytes with an optional session, and an unmanaged Ogg
 * page pointer with its header and body lengths. Each is filled once by its constructor and read
 * through get-only properties.
 */
using System;
using System.Net.Sockets;

using Client.Tools;
using Client.Network.Sessions;

namespace Client.Network
{
    public class OnConnectArg
    {
        private bool varConnected;
        private string varMessage = "";

        public OnConnectArg(bool connected, string message)
        {
            varConnected = connected;
            varMessage = message;
        }

        public bool Connected
        {
            get { return varConnected; }
        }

        public string Message
        {
            get { return varMessage; }
        }
    }

    public class OnDisconnectArg
    {
        private string varMessage = "";

        public OnDisconnectArg(string message)
        {
            varMessage = message;
        }

        public string Message
        {
            get { return varMessage; }
        }
    }

    public class OnReceiveArg
    {
        private byte[] varData; //data that is received (decrypted)
        private IEncryptedSession varSession; //encrypted session that processed data

        /// <summary>
        /// Leaves Session null, so handlers must not assume a session is present.
        /// </summary>
        public OnReceiveArg(byte[] data)
        {
            varData = data;
        }

        public OnReceiveArg(byte[] data, IEncryptedSession session)
        {
            varData = data; 
            varSession = session;
        }

        public byte[] Data
        {
            get { return varData; }
        }

        public IEncryptedSession Session
        {
            get { return varSession; }
        }
    }

    public class OnReceiveOggArg
    {
        /// <summary>
        /// The defaults of IntPtr.Zero and ushort.MaxValue only hold until the constructor
        /// overwrites them.
        /// </summary>
        private IntPtr varData = IntPtr.Zero; //data that is received (decrypted)
        private ushort varHeaderLength = ushort.MaxValue;
        private ushort varBodyLength = ushort.MaxValue;

        /// <summary>
        /// In OggStreamNetworkConnection the pointer is a CoTaskMem block of exactly hlength +
        /// blength bytes. PacketReady hands it to the OnReceive handler and frees it itself only
        /// when no handler takes it.
        /// </summary>
        public OnReceiveOggArg(IntPtr data, ushort hlength, ushort blength)
        {
            varData = data;
            varHeaderLength = hlength;
            varBodyLength = blength;
        }

        public IntPtr Data
        {
            get { return varData; }
        }

        public ushort HeaderLength
        {
            get { return varHeaderLength; }
        }

        public ushort BodyLength
        {
            get { return varBodyLength; }
        }
    }
}
