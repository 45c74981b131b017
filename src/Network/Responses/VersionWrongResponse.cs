/*
 * Parses a version rejection, whose payload is one length-prefixed string exposed as Version.
 */
using System;

namespace Client.Network.Responses
{
    class VersionWrongResponse : PacketIn
    {
        private string varVersion = string.Empty;

        public VersionWrongResponse(byte[] data) :
            base(ResponsePacketCodes.VersionWrong, data)
        {
            varVersion = ReadPascalString();
        }

        public string Version
        {
            get
            {
                return varVersion;
            }
        }
    }
}
