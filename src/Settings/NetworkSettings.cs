/*
 * Stores the server host and port and resolves the host to an IPv4 address each time IP is read.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Client.Settings
{
    class NetworkSettings
    {
        string varHost;
        ushort varPort;

        public NetworkSettings(string host, ushort port)
        {
            varHost = host;
            varPort = port;
        }

        public string Host
        {
            get { return varHost; }
            set { varHost = value; }
        }
        public ushort Port
        {
            get { return varPort; }
            set { varPort = value; }
        }

        public byte[] IP
        {
            get
            {
                IPHostEntry entry;
                try
                {
                    // Any resolution error is replaced by a plain Exception with a user-facing
                    // message, and the original exception is not attached.
                    entry = Dns.Resolve(varHost);
                }
                catch
                {
                    throw new Exception("Unable to resolve server address. Please, check your network settings.");
                }
                // Returns the four bytes of the first IPv4 address in the list; a result with only
                // IPv6 addresses reaches the throw below.
                foreach (IPAddress a in entry.AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork) return a.GetAddressBytes();
                throw new Exception("Server address is not available. Please, check your network settings.");
            }
        }
    }
}
