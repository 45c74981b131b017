/*
 * Holds two read-only records: a user id with a name, and the location of a user's stream server
 * as user id, stream type, IPv4 address and port. ServerStreamInfo parses the dotted address
 * string into four bytes at construction, the form that OggStreamNetworkConnection.Create takes.
 */
using System;

namespace Client.Network
{
    public class UserInfo
    {
        private uint varID = uint.MaxValue;
        private string varName = string.Empty;

        public UserInfo(uint id, string name)
        {
            varID = id;
            varName = name;
        }

        public uint ID
        {
            get { return varID; }
        }

        public string Name
        {
            get { return varName; }
        }
    }

    public class ServerStreamInfo
    {
        private byte[] varAddress;
        private uint varUserID = uint.MaxValue;
        private StreamTypes varStreamType = StreamTypes.Undefined;
        private ushort varPort = ushort.MaxValue;

        public ServerStreamInfo(uint userid, StreamTypes type, string address, ushort port)
        {
            varUserID = userid;
            varStreamType = type;

            string[] addr = address.Split(new char[] {'.'});
            if (addr.Length != 4)
            {
                throw new Exception("IP address string is not valid.");
            }

            varAddress = new byte[4];
            varAddress[0] = byte.Parse(addr[0]);
            varAddress[1] = byte.Parse(addr[1]);
            varAddress[2] = byte.Parse(addr[2]);
            varAddress[3] = byte.Parse(addr[3]);

            varPort = port;
        }

        public uint UserID
        {
            get { return varUserID; }
        }

        public StreamTypes StreamType
        {
            get { return varStreamType; }
        }

        public byte[] Address
        {
            get { return varAddress; }
        }

        public ushort Port
        {
            get { return varPort; }
        }
    }
}
