/*
 * Describes sound and notice alerts for contact and chat events. AlertCodesExt maps each
 * AlertCodes value to a description and to a default sound file under the application data folder.
 * AlertInfo holds one alert's settings and falls back to that default file when it is given an
 * empty path. SoundPathShort trims long paths for display.
 */
using System;
using System.Collections.Generic;

namespace Client.Settings
{
    static class AlertCodesExt
    {
        /// <summary>
        /// Both maps need an entry for every AlertCodes member. The lookups below index them
        /// directly and throw KeyNotFoundException for any code that is missing.
        /// </summary>
        static Dictionary<AlertCodes, String> varDescriptionMap;
        static Dictionary<AlertCodes, String> varFileNameMap;

        static AlertCodesExt()
        {
            varDescriptionMap = new Dictionary<AlertCodes, String>(10);

            varDescriptionMap.Add(AlertCodes.Online, "Contact goes online.");
            varDescriptionMap.Add(AlertCodes.Offline, "Contact goes offline.");
            varDescriptionMap.Add(AlertCodes.Message, "On chat message.");
            varDescriptionMap.Add(AlertCodes.InstantMessage, "On instant chat message.");

            varFileNameMap = new Dictionary<AlertCodes, String>(10);

            varFileNameMap.Add(AlertCodes.Online, "online.wav");
            varFileNameMap.Add(AlertCodes.Offline, "offline.wav");
            varFileNameMap.Add(AlertCodes.Message, "message.wav");
            varFileNameMap.Add(AlertCodes.InstantMessage, "instant.wav");
        }

        public static String GetDescription(this AlertCodes obj)
        {
            return varDescriptionMap[obj];
        }

        public static String GetDefaultPath(this AlertCodes obj)
        {
            // For Online this yields AppDataPath followed by \Sounds\online.wav, joined with
            // literal backslashes.
            return App.AppDataPath + "\\Sounds\\" + varFileNameMap[obj];
        }
    }

    public enum AlertCodes : byte
    {
        Online,
        Offline,
        Message,
        InstantMessage,
    }

    public class AlertInfo
    {
        AlertCodes varCode;
        String varName;
        bool varPlaySound;
        bool varShowNotice;
        String varPath;

        public AlertInfo(AlertCodes code, bool playsound, String path, bool shownotice)
        {
            varCode = code;
            // Name is the enum member's identifier, such as "InstantMessage", not the description
            // text.
            varName = code.ToString();
            varPlaySound = playsound;
            varShowNotice = shownotice;
            // Only an empty string selects the default file; a null path is kept as null.
            varPath = path == "" ? code.GetDefaultPath() : path;
        }

        public String Name
        {
            get { return varName; }
        }

        public bool PlaySound
        {
            get { return varPlaySound; }
            set { varPlaySound = value; }
        }

        public bool ShowNotice
        {
            get { return varShowNotice; }
            set { varShowNotice = value; }
        }

        public String Description
        {
            get { return varCode.GetDescription(); }
        }

        public AlertCodes Code
        {
            get { return varCode; }
        }

        public String SoundPath
        {
            get { return varPath; }
            set { varPath = value; }
        }

        /// <summary>
        /// Shortens a path longer than 40 characters to its start plus "...\" plus the file name,
        /// for 40 characters in all. With a 10-character name, 26 leading characters are kept. A
        /// file name longer than 36 characters keeps no leading characters, only "...\" and the
        /// name. A null path is returned as it is.
        /// </summary>
        public String SoundPathShort
        {
            get
            {
                int length = 40;
                if (varPath == null || varPath.Length <= length) return varPath;
                String name = System.IO.Path.GetFileName(varPath);
                // The 1 and the 3 together reserve the four characters of "...\". The kept start
                // is cut by count alone, so it can end partway through a folder name.
                int newlen = length - name.Length - 1 - 3;
                String path = varPath.Substring(0, Math.Max(newlen, 0));
                path = path + "...\\" + name;
                return path;
            }
            // The setter ignores its value, so assigning SoundPathShort changes nothing; SoundPath
            // is the writable property.
            set { }
        }
    }
}
