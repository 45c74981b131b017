/*
 * Holds per-user chat state and chat log lines. ChatUser keeps an id, a name, optional audio and
 * video stream info and on/off flags, and turns them into status icon paths. ChatMessageEntry
 * stores a message with its sender and time, and formats it as one log line.
 */
using Client.Network;
using System;

namespace Client
{
    public class ChatUser
    {
        private uint varUserID;
        private string varName;
        /// <summary>
        /// A null stream info means the user has no such stream; HasAudio and HasVideo are just
        /// null checks on these fields.
        /// </summary>
        private ServerStreamInfo varAudioInfo;
        private ServerStreamInfo varVideoInfo;
        /// <summary>
        /// These flags are set apart from the stream info, so AudioOn can be true while no audio
        /// stream exists.
        /// </summary>
        private bool varAudioOn;
        private bool varVideoOn;
        private bool varRecordAudio;

        public ChatUser(uint userid, string name)
        {
            varUserID = userid;
            varName = name;
        }

        public uint UserID { get { return varUserID; } }
        public string Name { get { return varName; } set { varName = value; } }
        public bool HasVideo { get { return varVideoInfo != null; } }
        public bool HasAudio { get { return varAudioInfo != null; } }
        public bool VideoOn { get { return varVideoOn; } set { varVideoOn = value; } }
        public bool RecordAudio { get { return varRecordAudio; } set { varRecordAudio = value; } }
        public bool AudioOn { get { return varAudioOn; } set { varAudioOn = value; } }
        public ServerStreamInfo AudioInfo { get { return varAudioInfo; } set { varAudioInfo = value; } }
        public ServerStreamInfo VideoInfo { get { return varVideoInfo; } set { varVideoInfo = value; } }
        public string AudioString
        {
            get
            {
                // Three icon states: stream present and on, stream present but off, or no stream.
                // With no stream the "not available" icon wins whatever the flag says.
                if (this.HasAudio && this.AudioOn)
                {
                    return @"..\Images\status_audio_on.png";
                }
                else
                {
                    if (this.HasAudio)
                        return @"..\Images\status_audio_off.png";
                    else
                        return @"..\Images\status_audio_notavailable.png";
                }
            }
        }

        public string VideoString
        {
            get
            {
                // The same three-state choice as AudioString, applied to the video stream and
                // VideoOn.
                if (this.HasVideo && this.VideoOn)
                {
                    return @"..\Images\status_video_on.png";
                }
                else
                {
                    if (this.HasVideo)
                        return @"..\Images\status_video_off.png";
                    else
                        return @"..\Images\status_video_notavailable.png";
                }
            }
        }
    }

    public class ChatMessageEntry
    {
        private string varMessage;
        private string varUserName;
        private DateTime varTime;

        public ChatMessageEntry(string message, string username)
        {
            varMessage = message;
            varUserName = username;
            // Stamps the entry with the local time at construction, not the time the message was
            // sent.
            varTime = DateTime.Now;
        }

        public ChatMessageEntry(string message, string username, DateTime date)
        {
            varMessage = message;
            varUserName = username;
            varTime = date;
        }

        public string GetMessage(bool showtime)
        {
            // An empty user name drops the sender prefix. A null name is not equal to "", so it
            // falls through and prints empty brackets.
            if (varUserName == "")
            {
                if (showtime)
                    return "[" + varTime.ToString("HH:mm:ss") + "] " + varMessage + "\r\n";
                else
                    return varMessage + "\r\n";
            }

            // HH gives a 24-hour clock. Example: time 14:05:09, user "u1", message "hi" gives
            // "[14:05:09] [u1]: hi" followed by CRLF, so lines can be appended one after another.
            if (showtime)
                return "[" + varTime.ToString("HH:mm:ss") + "] [" + varUserName + "]: " + varMessage + "\r\n";
            else
                return "[" + varUserName + "]: " + varMessage + "\r\n";
        }

        public string Message { get { return varMessage; } }
        public string UserName { get { return varUserName; } }
        public DateTime Time { get { return varTime; } }
    }
}
