/*
 * Parses the chat's current streams into separate audio and video dictionaries keyed by stream ID.
 * The payload holds exactly two sections. Each section is a stream type, a count, and that many
 * entries of ID, address string and port.
 */
using System.Collections.Generic;

namespace Client.Network.Responses
{
    class ChatStreamsListResponse : PacketIn
    {
        private Dictionary<uint, ServerStreamInfo> varAudioStreams = new Dictionary<uint, ServerStreamInfo>();
        private Dictionary<uint, ServerStreamInfo> varVideoStreams = new Dictionary<uint, ServerStreamInfo>();

        public ChatStreamsListResponse(byte[] data) :
            base(ResponsePacketCodes.ChatStreamsList, data)
        {
            // Both sections are read whatever types they carry, so the order of audio and video on
            // the wire does not matter.
            for (int i = 0; i < 2; i++)
            {
                StreamTypes type = (StreamTypes)ReadInt();
                uint num = ReadInt();
                uint id = uint.MaxValue;
                string addr = string.Empty;
                ushort port = ushort.MaxValue;

                for (int j = 0; j < num; j++)
                {
                    id = ReadInt();
                    addr = ReadPascalString();
                    port = (ushort)ReadInt();

                    // Entries of any other type are still read, which keeps the position right,
                    // but are dropped; a repeated ID within one type makes Add throw.
                    if (type == StreamTypes.Audio)
                        varAudioStreams.Add(id, new ServerStreamInfo(id, type, addr, port));
                    else if (type == StreamTypes.Video)
                        varVideoStreams.Add(id, new ServerStreamInfo(id, type, addr, port));
                }
            }
        }

        public Dictionary<uint, ServerStreamInfo> AudioStreams
        {
            get { return varAudioStreams; }
        }

        public Dictionary<uint, ServerStreamInfo> VideoStreams
        {
            get { return varVideoStreams; }
        }
    }
}
