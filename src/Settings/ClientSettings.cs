/*
 * Keeps one copy of the client's settings for the whole process in static fields, and moves those
 * settings to and from the current user's registry hive. Open must run first. It lists the audio
 * capture, audio playback and video devices, reads the last user name, and then either loads every
 * category from that user's subkeys or builds defaults in memory. The audio and video loaders
 * check the saved devices against the lists that Open fills, so device enumeration has to come
 * before any Load. OnLogin switches the per-user subkey and reloads under it, and Load and Save
 * route one category value to its private reader or writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.DirectX.DirectSound;
using System.IO;
using System.Windows.Threading;
using Client.Audio;
using Client.Video;
using System.Reflection;
using Client.Tools;

namespace Client.Settings
{
    /// <summary>
    /// Only one set of settings per client. It is opened at launch.
    /// The values are kept in the registry under HKEY_CURRENT_USER\Software\Norlarix
    /// </summary>
    class ClientSettings
    {
        #region Constructor
        /// <summary>
        /// Private so the type is used only through its static members; nothing here ever creates
        /// an instance.
        /// </summary>
        private ClientSettings()
        {
        }
        /// <summary>
        /// Maps driver GUID to description for each capture device found by EnumerateAudio.
        /// LoadAudioSettings picks the input device from these keys.
        /// </summary>
        private static Dictionary<Guid, string> varAudioInDevices = new Dictionary<Guid, string>();
        public static Dictionary<Guid, string> AudioInDevices
        {
            get { return varAudioInDevices; }
        }
        /// <summary>
        /// Maps driver GUID to description for playback devices, filled the same way and used to
        /// check the saved OutDeviceGuid.
        /// </summary>
        private static Dictionary<Guid, string> varAudioOutDevices = new Dictionary<Guid,string>();
        public static Dictionary<Guid, string> AudioOutDevices
        {
            get { return varAudioOutDevices; }
        }
        /// <summary>
        /// Video device names in enumeration order. A device's position in this list is the index
        /// that LoadVideoSettings stores as DeviceIndex.
        /// </summary>
        private static List<string> varVideoDevices = new List<string>();
        public static List<string> VideoDevices
        {
            get { return varVideoDevices; }
        }

        /// <summary>
        /// The order matters: the device lists must be filled before Load runs, because audio and
        /// video loading fall back to the first listed device when the saved one is missing.
        /// LoadLastUser must also run before Load, since every per-user registry path is built from
        /// varLastUser.
        /// </summary>
        public static void Open()
        {
            varAudioInDevices.Clear();
            varAudioOutDevices.Clear();
            varVideoDevices.Clear();
            EnumerateAudio();
            EnumerateVideo();
            LoadLastUser();

            // load if there is a saved user
            if (varLastUser != "")
            {
                // A saved user exists, so every category is read from that user's subkeys. Missing
                // keys are created empty, and each missing value falls back to its default.
                Load(SettingCategories.All);
            }
            else // default settings
            {
                // With no user, the defaults are built in memory only and nothing is written.
                // Network settings are then read anyway, because their key has no user segment, so
                // a saved host and port still apply.
                LoadDefaults();
                LoadNetworkSettings();
            }
        }
        #endregion

        /// <summary>
        /// Each availability flag is set from a device count at the end of EnumerateAudio or
        /// EnumerateVideo, and stays false until Open has run.
        /// </summary>
        static bool varAudioInAvailable = false;
        public static bool AudioInAvailable { get { return varAudioInAvailable; } }
        static bool varAudioOutAvailable = false;
        public static bool AudioOutAvailable { get { return varAudioOutAvailable; } }
        static bool varVideoInAvailable = false;
        public static bool VideoInAvailable { get { return varVideoInAvailable; } }

        //inits default values for settings if no saved user exists
        private static void LoadDefaults()
        {
            // Defaults: no video device (index -1, empty name), a size of -1 by -1, 15 fps and
            // quality 30. Audio uses Guid.Empty for both devices and quality 8. General uses
            // CtrlEnter here, while LoadGeneralSettings falls back to Enter when the SendShortcut
            // value is missing.
            varVideo = new VideoSettings(-1, "", -1, -1, 15, 30, false);
            varAudio = new AudioSettings(Guid.Empty, Guid.Empty, 8, false); 
            varGeneral = new GeneralSettings(false, false,false,false,SendShortcuts.CtrlEnter,false);
            varLogin = new LoginSettings(false, false, false, (byte[])null, "", "", (byte[])null,false);
            // This host and port are the same ones LoadNetworkSettings uses when Host or Port is
            // absent. The alerts map starts empty, with alerts disabled.
            varNetwork = new NetworkSettings("norlarix.example", 5555);
            varAlerts = new AlertsSettings(new Dictionary<AlertCodes, AlertInfo>(), false);
        }

        /// <summary>
        /// Logging in again as the same user returns at once, so nothing is reloaded or rewritten.
        /// Otherwise LastUser is stored first, so the next Open picks this user. Audio, video,
        /// general and alerts are then read from the new user's subkeys. Login and network settings
        /// are not reloaded here, so the objects already in memory stay in place.
        /// </summary>
        public static void OnLogin(string user)
        {
            if (varLastUser == user) return;
            varLastUser = user;
            SaveLastUser();
            Load(SettingCategories.AudioSettings);
            Load(SettingCategories.VideoSettings);
            Load(SettingCategories.GeneralSettings);
            Load(SettingCategories.AlertsSettings);
            Save(SettingCategories.All);
        }

        #region Load From Disk
        /// <summary>
        /// Reads LastUser from Software\Norlarix and creates the key on first run. A missing value
        /// leaves varLastUser empty, which Open treats as no saved user. A value of any other kind
        /// is turned into text with ToString.
        /// </summary>
        private static void LoadLastUser()
        {
            // Opened read-only, and closed once LastUser is read.
            RegistryKey appKey = Registry.CurrentUser.OpenSubKey(@"Software\Norlarix");
            // CreateSubKey both creates and opens the key, so a first run ends up with an empty
            // key and no LastUser value.
            if (appKey == null) appKey = Registry.CurrentUser.CreateSubKey(@"Software\Norlarix");
            // No setting can be read without the application key, so a failure is logged and
            // raised as an exception instead of falling back to defaults.
            if (appKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open appkey reg key");
                throw new Exception("Cannnot load application settings.");
            }
            Object val = null;
            val = appKey.GetValue("LastUser");
            appKey.Close();
            if (val == null)
            {
                varLastUser = "";
            }
            else
            {
                varLastUser = val.ToString();
            }
        }
        /// <summary>
        /// Opened writable here, unlike in LoadLastUser, because SetValue on a read-only key
        /// throws.
        /// </summary>
        private static void SaveLastUser()
        {
            RegistryKey appKey = Registry.CurrentUser.OpenSubKey(@"Software\Norlarix", true);
            if (appKey == null) appKey = Registry.CurrentUser.CreateSubKey(@"Software\Norlarix");
            if (appKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open appkey reg key");
                throw new Exception("Cannnot save application settings.");
            }
            
            appKey.SetValue("LastUser", varLastUser, RegistryValueKind.String);

            appKey.Close();
        }

        /// <summary>
        /// Enumerates the Audio devices installed.  Placed in Dictionaries.
        /// </summary>
        private static void EnumerateAudio()
        {
            // Playback devices are listed first, and the capture list is then built from
            // EnumCaptureDevices the same way.
            List<DeviceInformation> devices = DirectSoundManager_FullDuplex.EnumDevices();
            varAudioOutDevices.Clear();
            if (devices.Count < 1)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Audio Out Devices are not detected.");
                varAudioOutAvailable = false;
            }
            else
            {
                foreach (DeviceInformation d in devices)
                {
                    // Dictionary.Add throws ArgumentException if two entries report the same
                    // DriverGuid, so each listed device needs a distinct driver GUID.
                    varAudioOutDevices.Add(d.DriverGuid, d.Description);
                }
            }
           
            devices = DirectSoundManager_FullDuplex.EnumCaptureDevices();
            varAudioInDevices.Clear();
            if (devices.Count < 1)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Audio In Devices are not detected.");
                varAudioInAvailable = false;
            }
            else
            {
                foreach (DeviceInformation d in devices)
                {
                    varAudioInDevices.Add(d.DriverGuid, d.Description);
                }
            }

            // we have input if there is a device to use
            varAudioInAvailable = varAudioInDevices.Count > 0;
            // Both flags are recomputed here from the final counts, so they end up true whenever a
            // list has entries, whatever the branches above set.
            varAudioOutAvailable = varAudioOutDevices.Count > 0;
        }
        private static void EnumerateVideo()
        {
            // Cleared before AddRange so that repeated calls replace the list instead of appending
            // the same names again.
            varVideoDevices.Clear();
            varVideoDevices.AddRange(VideoCapture.EnumerateDevices());
            if (varVideoDevices.Count < 1)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Video In Devices are not detected.");
            }
            // This flag alone decides whether LoadVideoSettings tries to match a saved device
            // name. While it is false, the saved name is dropped.
            varVideoInAvailable = varVideoDevices.Count > 0;
        }
        /// <summary>
        /// Reads Software\Norlarix\&lt;user&gt;\Audio. A missing key is created empty, so every
        /// value falls back to its default.
        /// </summary>
        private static void LoadAudioSettings()
        {
            // open the key, if it doesnt exist, they dont have a saved profile and get the default
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Audio";
            // OpenSubKey without the writable flag gives a read-only handle, which is all the
            // reads below need.
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open audio reg key");
                throw new Exception("Cannnot load audio settings.");
            }

            // The device chosen is either a key of varAudioInDevices or Guid.Empty. A missing or
            // unknown saved GUID falls back to the first key in the dictionary's enumeration, or
            // to Guid.Empty when no capture device exists.
            Guid device = Guid.Empty;
            Object val = null;
            val = savedAppKey.GetValue("InDeviceGuid");
            if (val == null)
            {
                device = varAudioInDevices.Count > 0? varAudioInDevices.Keys.First() : Guid.Empty;
            }
            else
            {
                // The Guid constructor throws FormatException if the stored text is not a GUID.
                // SaveAudioSettings writes the Guid's ToString form, which parses back here.
                device = new Guid(val.ToString());
                // Example: a saved GUID for a headset that has since been unplugged is not a key
                // here, so the first listed capture device is used instead.
                if (!varAudioInDevices.ContainsKey(device))
                {
                    device = varAudioInDevices.Count > 0 ? varAudioInDevices.Keys.First() : Guid.Empty;
                }
            }

            Guid outDevice = Guid.Empty;
            val = savedAppKey.GetValue("OutDeviceGuid");
            if (val == null)
            {
                outDevice = varAudioOutDevices.Count > 0 ? varAudioOutDevices.Keys.First() : Guid.Empty;
            }
            else
            {
                // The output device follows the same rule as the input device, checked against
                // varAudioOutDevices.
                outDevice = new Guid(val.ToString());
                if (!varAudioOutDevices.ContainsKey(outDevice))
                {
                    outDevice = varAudioOutDevices.Count > 0 ? varAudioOutDevices.Keys.First() : Guid.Empty;
                }
            }

            // DWORD values come back as int, so ToString gives decimal text that int.Parse reads.
            // Quality is 8 when the value is missing.
            int quality = 8;
            val = savedAppKey.GetValue("Quality");
            if (val != null)
            {
                quality = int.Parse(val.ToString());
            }

            bool autoAudio = false;
            val = savedAppKey.GetValue("Auto");
            if (val != null)
            {
                // Only the stored value 1 counts as true; 0 or any other number gives false.
                autoAudio = int.Parse(val.ToString()) == 1; 
            }
            savedAppKey.Close();
            // The object is replaced as a whole, so references taken earlier through Audio keep
            // the old values.
            AudioSettings a = new AudioSettings( device, outDevice, quality, autoAudio );
            varAudio = a;
        }
        /// <summary>
        /// Reads Software\Norlarix\&lt;user&gt;\Video. The saved device name takes priority over
        /// the saved index, because indexes change when cameras are added or removed.
        /// </summary>
        private static void LoadVideoSettings()
        {
            // open the key, if it doesnt exist, they dont have a saved profile and get the default
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Video";
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open video reg key");
                throw new Exception("Cannnot load video settings.");
            }

            // devInd starts from the saved DeviceIndex. When that is missing it starts at 0 if any
            // camera exists and at -1 if none. The name lookup below can override it.
            int devInd = -1;
            Object val = null;
            val = savedAppKey.GetValue("DeviceIndex");
            if (val == null)
            {
                devInd = varVideoDevices.Count > 0? 0:-1;
            }
            else
            {
                devInd = int.Parse(val.ToString());
            }
            string device = "";
            // When the saved name is present, its position in varVideoDevices replaces the saved
            // index. Example: with Device "CamB", DeviceIndex 0 and devices ["CamA", "CamB"],
            // devInd becomes 1.
            val = savedAppKey.GetValue("Device");
            if (val == null)
            {
                device = varVideoDevices.Count > 0 ? varVideoDevices[0] : "";
            }
            else
            {
                // The index is corrected from the name only while cameras are available. Otherwise
                // the name is cleared below.
                device = val.ToString(); 
                if (varVideoInAvailable)
                {
                    // lisitng devices, save the found index to the right device
                    bool found = false;
                    for (int i = 0; i < varVideoDevices.Count; i++)
                    {
                        if (varVideoDevices[i] == device)
                        {
                            devInd = i;
                            found = true;
                            break;
                        }
                    }

                    // if the device isnt found, we need to save the new index matching
                    // the installed device
                    if (!found)
                    {
                        // An unknown name while cameras are present falls back to the first
                        // camera, at index 0.
                        if (varVideoDevices.Count > 0)
                        {
                            device = varVideoDevices[0];
                            devInd = 0;
                        }
                    }
                }
                else
                {
                    // With no cameras the name is cleared, but devInd keeps whatever the
                    // DeviceIndex value held.
                    device = "";
                }
            }
            // When a value is missing, the fallbacks are FPS 15, Quality 30 and a size of -1 by
            // -1, matching LoadDefaults.
            int fps = 15;
            val = savedAppKey.GetValue("FPS");
            if (val != null)
            {
                fps = int.Parse(val.ToString());
            }
            int quality = 30;
            val = savedAppKey.GetValue("Quality");
            if (val != null)
            {
                quality = int.Parse(val.ToString());
            }
            int width = -1;
            val = savedAppKey.GetValue("Width");
            if (val != null)
            {
                width = int.Parse(val.ToString());
            }
            int height = -1;
            val = savedAppKey.GetValue("Height");
            if (val != null)
            {
                height = int.Parse(val.ToString());
            }
            bool autoVideo = false;
            val = savedAppKey.GetValue("Auto");
            if (val != null)
            {
                autoVideo = int.Parse(val.ToString()) == 1;
            }
            savedAppKey.Close();
            // A first settings object is built here only to query SupportedResolutions and MaxFPS
            // for the chosen device. It is rebuilt below if the saved size or frame rate does not
            // fit.
            VideoSettings v = new VideoSettings(devInd, device, width, height, fps, quality, autoVideo );
            Resolution res = new Resolution(width, height);
            List<Resolution> resolutions = v.SupportedResolutions;
            // must calculate the reso, fps here to set the correct device settings
            if (!resolutions.Contains(res) || fps > v.MaxFPS)
            {
                // set the width, height to a valid res
                if (!resolutions.Contains(res))
                {
                    // When the saved resolution is not in the list, the first supported one is
                    // used. Example: a saved 800 by 600 on a device whose list starts with 640 by
                    // 480 becomes 640 by 480. An empty list resets the size to -1 by -1.
                    if (resolutions.Count > 0)
                    {
                        width = resolutions[0].Width;
                        height = resolutions[0].Height;
                    }
                    else
                    {
                        width = -1;
                        height = -1;
                    }
                }
                // set the fps to the valid range
                if (fps > v.MaxFPS || fps < 1)
                {
                    // Within this branch, a rate above MaxFPS or below 1 becomes MaxFPS. Example:
                    // a saved 60 with a MaxFPS of 30 becomes 30.
                    fps = v.MaxFPS;
                }
                // resave the video settings with the new info
                v = new VideoSettings(devInd, device, width, height, fps, quality, autoVideo);
            }
            // The corrected values are kept in memory only; they reach the registry on the next
            // SaveVideoSettings.
            varVideo = v;

        }
        /// <summary>
        /// Network settings live under Software\Norlarix\Network, shared by all users, not under a
        /// user subkey.
        /// </summary>
        private static void LoadNetworkSettings()
        {
            // open the key, if it doesnt exist, they dont have a saved profile and get the default
            string appkeyName = @"Software\Norlarix\Network";
            // The path has no user segment, so Open can call this method before any user is known.
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open network reg key");
                throw new Exception("Cannnot load network settings.");
            }

            Object val = null;
            val = savedAppKey.GetValue("Host");
            string host;
            if (val == null)
            {
                // This is the same host that LoadDefaults uses.
                host = "norlarix.example";
            }
            else
            {
                host = val.ToString();
            }
            val = savedAppKey.GetValue("Port");
            ushort port;
            if (val == null)
            {
                port = 5555;
            }
            else
            {
                // ushort.Parse throws OverflowException for stored numbers above 65535 or below 0,
                // and FormatException for non-numeric text.
                port = ushort.Parse(val.ToString());
            }
            savedAppKey.Close();
            NetworkSettings ni = new NetworkSettings(host, port);
            varNetwork = ni;
        }
        /// <summary>
        /// Reads Software\Norlarix\&lt;user&gt;\General. Each flag is parsed from its DWORD text,
        /// and only 1 means true.
        /// </summary>
        private static void LoadGeneralSettings()
        {
            // open the key, if it doesnt exist, they dont have a saved profile and get the default
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\General";
            // Read-only open of the per-user General key. Only varLastUser's subkey is consulted.
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open general reg key");
                throw new Exception("Cannnot load general settings.");
            }

            Object val = null;
            // Each flag is parsed as a byte, so a stored DWORD above 255 makes byte.Parse throw
            // OverflowException. A missing value and any number other than 1 read as false.
            val = savedAppKey.GetValue("SaveChat");
            bool savechat;
            if (val == null)
            {
                savechat = false;
            }
            else
            {
                savechat = byte.Parse(val.ToString()) == 1;
            }  
            val = savedAppKey.GetValue("SavePrivateChat");
            bool saveprichat;
            if (val == null)
            {
                saveprichat = false;
            }
            else
            {
                saveprichat = byte.Parse(val.ToString()) == 1;
            }
            val = savedAppKey.GetValue("RunAtStartup");
            bool runatstart;
            if (val == null)
            {
                runatstart = false;
            }
            else
            {
                runatstart = byte.Parse(val.ToString()) == 1;
            }
            val = savedAppKey.GetValue("ShowTimeInChatLog");
            bool showtime;
            if (val == null)
            {
                showtime = false;
            }
            else
            {
                showtime = byte.Parse(val.ToString()) == 1;
            }
            val = savedAppKey.GetValue("SendShortcut");
            SendShortcuts shortcut;
            if (val == null)
            {
                shortcut = SendShortcuts.Enter;
            }
            else
            {
                // The byte is cast to SendShortcuts without a range check. A stored 0 gives Enter,
                // 1 gives CtrlEnter, and any other number gives a value with no named member.
                shortcut = (SendShortcuts)byte.Parse(val.ToString());
            }
            val = savedAppKey.GetValue("AutoRecordStreams");
            bool autorecord;
            if (val == null)
            {
                autorecord = false;
            }
            else
            {
                autorecord = byte.Parse(val.ToString()) == 1;
            }
            savedAppKey.Close();
            GeneralSettings g = new GeneralSettings(savechat, saveprichat, runatstart,showtime,shortcut,autorecord);
            varGeneral = g;
        }
        /// <summary>
        /// Reads Software\Norlarix\&lt;user&gt;\Login. The three flags are DWORDs, and Info,
        /// UserName and Password are stored as binary blobs.
        /// </summary>
        private static void LoadLoginSettings()
        {
            // open the key, if it doesnt exist, they dont have a saved profile and get the default
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Login";
            // Read-only open of the per-user Login key, created empty when absent so every value
            // falls back.
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open login reg key");
                throw new Exception("Cannnot load login settings.");
            }

            Object val = null;

            // values, standard types
            val = savedAppKey.GetValue("SaveUserName");
            bool savename;
            if (val == null)
            {
                savename = false;
            }
            else
            {
                // Same byte parse as the general flags: a missing value means false, and only 1
                // means true.
                savename = byte.Parse(val.ToString()) == 1;
            }
            val = savedAppKey.GetValue("SavePassword");
            bool savepass;
            if (val == null)
            {
                savepass = false;
            }
            else
            {
                savepass = byte.Parse(val.ToString())== 1;
            }
            val = savedAppKey.GetValue("AutoLogin");
            bool autolog;
            if (val == null)
            {
                autolog = false;
            }
            else
            {
                autolog = byte.Parse(val.ToString()) == 1;
            }

            //values, encrypted types
            val = savedAppKey.GetValue("Info");
            byte[] info = null;
            if (val != null)
            {
                // The as cast yields the stored array for REG_BINARY values and null for any other
                // kind. Once SaveLoginSettings has run, a null blob has been written as an empty
                // array, so it reloads as a zero-length array rather than null.
                info = val as byte[];
            }
            val = savedAppKey.GetValue("UserName");
            byte[] saveuser = null;
            if (val != null)
            {
                saveuser = val as byte[];
            }
            val = savedAppKey.GetValue("Password");
            byte[] savedpassword = null;
            if (val != null)
            {
                savedpassword = val as byte[];
            }

            // close the key
            savedAppKey.Close();

            // build the settings object and set the values
            LoginSettings l = new LoginSettings(savename, savepass, autolog, info, saveuser, savedpassword);
            varLogin = l;
        }
        /// <summary>
        /// Reads Software\Norlarix\&lt;user&gt;\Alerts. Each AlertCodes member is stored as three
        /// values named &lt;code&gt;Sound, &lt;code&gt;Notice and &lt;code&gt;Path.
        /// </summary>
        private static void LoadAlertsSettings()
        {
            // open the key, if it doesnt exist, they dont have a saved profile and get the default
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Alerts";
            // The alerts map is rebuilt from scratch on each load and replaces the previous one in
            // full.
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open alerts reg key");
                throw new Exception("Cannnot load alerts settings.");
            }

            Object val = null;

            // for each alert code, retrieve the sound and notice
            Dictionary<AlertCodes, AlertInfo> alerts = new Dictionary<AlertCodes, AlertInfo>(10);

            bool playsound, shownote;
            string path;
            // Every member of AlertCodes is probed. A code enters the map only when its Sound,
            // Notice and Path values all exist, and the later lookups are skipped once one is
            // missing. An alert that was never saved is therefore left out rather than given
            // defaults.
            foreach (AlertCodes code in Enum.GetValues(typeof(AlertCodes)))
            {
                val = savedAppKey.GetValue(code.ToString() + "Sound");
                if (val != null)
                {
                    // The value is cast straight to int, which works for DWORD values because the
                    // registry returns them boxed as int. A string or binary value here throws
                    // InvalidCastException.
                    playsound = (int)val == 1;
                    val = savedAppKey.GetValue(code.ToString() + "Notice");
                    if (val != null)
                    {
                        shownote = (int)val == 1;
                        val = savedAppKey.GetValue(code.ToString() + "Path");
                        if (val != null)
                        {
                            path = val.ToString();
                            alerts.Add(code, new AlertInfo(code, playsound, path, shownote));
                        }
                    }
                }
            }
            
            val = savedAppKey.GetValue("EnableAlerts");
            bool enable = false;
            if (val != null)
            {
                // EnableAlerts is read apart from the per-code values, defaults to false, and uses
                // the same int cast.
                enable = (int)val == 1;
            }
            savedAppKey.Close();
            AlertsSettings b = new AlertsSettings(alerts, enable);
            varAlerts = b;
        }
        #endregion

        #region Save To Disk
        private static void SaveGeneralSettings()
        {
            // Nothing is written while varGeneral is null.
            if (varGeneral == null) return;
            // open the key, if it doesnt exist, we need to create it
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\General";
            // Opened with writable true because values are set below. CreateSubKey covers a user
            // whose subkey does not exist yet.
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName, true);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open general reg key");
                throw new Exception("Cannnot save general settings.");
            }
            savedAppKey.SetValue("SaveChat", varGeneral.SaveChatHistory ? 1 : 0, RegistryValueKind.DWord);
            savedAppKey.SetValue("SavePrivateChat", varGeneral.SavePrivateChatHistory ? 1 : 0, RegistryValueKind.DWord);
            savedAppKey.SetValue("ShowTimeInChatLog", varGeneral.ShowTimeInChatLog ? 1 : 0, RegistryValueKind.DWord);
            // The enum is stored as its numeric byte value in a DWORD, which LoadGeneralSettings
            // casts back.
            savedAppKey.SetValue("SendShortcut", (byte)varGeneral.ChatSendShortcut, RegistryValueKind.DWord);
            savedAppKey.SetValue("AutoRecordStreams", varGeneral.AutoRecordStreams ? 1 : 0, RegistryValueKind.DWord);
            // RunAtStartup also maintains a value named Norlarix under the current user's Windows
            // Run key, which Windows reads to start programs at logon.
            if (varGeneral.RunAtStartup)
            {
                savedAppKey.SetValue("RunAtStartup", 1, RegistryValueKind.DWord);
                RegistryKey key = null;
                try
                {
                    // CodeBase is a file URI, and Uri.LocalPath turns it into a plain file path
                    // for the Run entry.
                    string lp = (new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath;
                    // If the Run key cannot be opened, key is null and SetValue throws, which
                    // lands in the catch.
                    key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                    key.SetValue("Norlarix", lp);
                }
                catch
                {
                    // Any failure while writing the Run entry resets the stored flag to 0, so the
                    // saved RunAtStartup stays 1 only when the Run entry was written. The
                    // in-memory flag in varGeneral is not changed.
                    savedAppKey.SetValue("RunAtStartup", 0, RegistryValueKind.DWord);
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
            }
            else
            {
                savedAppKey.SetValue("RunAtStartup", 0, RegistryValueKind.DWord);
                RegistryKey key = null;
                try
                {
                    key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                    // DeleteValue with false does not throw when the entry is already absent. Any
                    // other failure is swallowed by the empty catch, so this cleanup never raises.
                    key.DeleteValue("Norlarix", false);
                }
                catch{}
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
            }
           
            savedAppKey.Close();
        }
        /// <summary>
        /// Writes Software\Norlarix\&lt;user&gt;\Login. A null blob is written as an empty binary
        /// value, so the value always exists after a save.
        /// </summary>
        private static void SaveLoginSettings()
        {
            if (varGeneral == null) return;
            // open the key, if it doesnt exist, we need to create it
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Login";
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName, true);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open login reg key");
                throw new Exception("Cannnot save login settings.");
            }
            
            // values
            savedAppKey.SetValue("SaveUserName", varLogin.SaveUserName?1:0, RegistryValueKind.DWord);
            savedAppKey.SetValue("SavePassword", varLogin.SavePassword? 1 : 0, RegistryValueKind.DWord);
            savedAppKey.SetValue("AutoLogin", varLogin.AutoLogin? 1 : 0, RegistryValueKind.DWord);
            if (varLogin.Info == null)
                savedAppKey.SetValue("Info", new byte[0], RegistryValueKind.Binary);
            else
                savedAppKey.SetValue("Info", varLogin.Info, RegistryValueKind.Binary);
            if (varLogin.UserName == null)
                savedAppKey.SetValue("UserName", new byte[0], RegistryValueKind.Binary);
            else
                savedAppKey.SetValue("UserName", varLogin.UserName, RegistryValueKind.Binary);
            if (varLogin.Password == null)
                savedAppKey.SetValue("Password", new byte[0], RegistryValueKind.Binary);
            else
                savedAppKey.SetValue("Password", varLogin.Password, RegistryValueKind.Binary);

            savedAppKey.Close();
        }
        private static void SaveNetworkSettings()
        {
            if (varNetwork == null) return;
            // open the key, if it doesnt exist, we need to create it
            string appkeyName = @"Software\Norlarix\Network";
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName, true);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open network reg key");
                throw new Exception("Cannnot save network settings.");
            }
            savedAppKey.SetValue("Host", varNetwork.Host, RegistryValueKind.String);
            // Port is a ushort, so the DWORD written lies between 0 and 65535 and reads back
            // through ushort.Parse.
            savedAppKey.SetValue("Port", varNetwork.Port, RegistryValueKind.DWord);
            savedAppKey.Close();

        }
        private static void SaveAudioSettings()
        {
            if (varAudio == null) return;
            // open the key, if it doesnt exist, we need to create it
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Audio";
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName, true);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open audio reg key");
                throw new Exception("Cannnot save audio settings.");
            }
            // The Guid objects are written as strings in their ToString form, which is what
            // LoadAudioSettings parses back with new Guid.
            savedAppKey.SetValue("InDeviceGuid", varAudio.InDevice, RegistryValueKind.String);
            savedAppKey.SetValue("OutDeviceGuid", varAudio.OutDevice, RegistryValueKind.String);
            savedAppKey.SetValue("Quality", varAudio.Quality, RegistryValueKind.DWord);
            savedAppKey.SetValue("Auto", varAudio.AudioAuto ? 1 : 0, RegistryValueKind.DWord);
            savedAppKey.Close();
        }
        private static void SaveVideoSettings()
        {
            if (varVideo == null) return;
            // open the key, if it doesnt exist, we need to create it
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Video";
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName, true);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open video reg key");
                throw new Exception("Cannnot save video settings.");
            }
            // Both index and name are saved. On load the name is matched first, so the saved index
            // is kept only when no Device value exists or no camera is present. A size of -1 is
            // stored as a negative DWORD and reads back as -1.
            savedAppKey.SetValue("DeviceIndex", varVideo.DeviceIndex, RegistryValueKind.DWord);
            savedAppKey.SetValue("Device", varVideo.Device, RegistryValueKind.String);
            savedAppKey.SetValue("FPS", varVideo.FPS, RegistryValueKind.DWord);
            savedAppKey.SetValue("Quality", varVideo.Quality, RegistryValueKind.DWord);
            savedAppKey.SetValue("Width", varVideo.Width, RegistryValueKind.DWord);
            savedAppKey.SetValue("Height", varVideo.Height, RegistryValueKind.DWord);
            savedAppKey.SetValue("Auto", varVideo.VideoAuto ? 1 : 0, RegistryValueKind.DWord);
            savedAppKey.Close();
        }
        private static void SaveAlertsSettings()
        {
            if (varAlerts == null) return;
            // open the key, if it doesnt exist, we need to create it
            string appkeyName = @"Software\Norlarix\" + varLastUser + @"\Alerts";
            RegistryKey savedAppKey = Registry.CurrentUser.OpenSubKey(appkeyName, true);
            if (savedAppKey == null)
                savedAppKey = Registry.CurrentUser.CreateSubKey(appkeyName);
            if (savedAppKey == null)
            {
                SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Cannot open alerts reg key");
                throw new Exception("Cannnot save alerts settings.");
            }

            // for each alert code, save the sound and notice
            foreach (AlertInfo info in varAlerts.Alerts.Values)
            {
                // Only the entries currently in the map are written. Removing an alert from the
                // map leaves its old values in the registry.
                savedAppKey.SetValue(info.Name + "Sound", info.PlaySound? 1:0, RegistryValueKind.DWord);
                savedAppKey.SetValue(info.Name + "Notice", info.ShowNotice ? 1 : 0, RegistryValueKind.DWord);
                savedAppKey.SetValue(info.Name + "Path", info.SoundPath, RegistryValueKind.String);
            }
            
            savedAppKey.SetValue("EnableAlerts", varAlerts.EnableAlerts ? 1 : 0, RegistryValueKind.DWord);

            savedAppKey.Close();
        }
        #endregion

        #region Load or Save
        /// <summary>
        /// Loads the settings based on the flags in the Categories Parameter
        /// </summary>
        /// <param name="categories">The categories to load.</param>
        public static void Load(SettingCategories categories)
        {
            // A value of zero loads every category in a fixed order: login, general, audio, video,
            // network, alerts. Any other value is compared for equality with each single category,
            // so only an exact member matches, and a value matching none loads nothing.
            if ((int)categories == 0) // load everything
            {
                LoadLoginSettings();
                LoadGeneralSettings();
                LoadAudioSettings();
                LoadVideoSettings();
                LoadNetworkSettings();
                LoadAlertsSettings();
            }
            else if (categories == SettingCategories.GeneralSettings)
            {
                LoadGeneralSettings();
            }
            else if (categories == SettingCategories.AudioSettings)
            {
                LoadAudioSettings();
            }
            else if (categories == SettingCategories.VideoSettings)
            {
                LoadVideoSettings();
            }
            else if (categories == SettingCategories.NetworkSettings)
            {
                LoadNetworkSettings();
            }
            else if (categories == SettingCategories.LoginSettings)
            {
                LoadLoginSettings();
            }
            else if (categories == SettingCategories.AlertsSettings)
            {
                LoadAlertsSettings();
            }
        }

        /// <summary>
        /// Saves the settings based on the flags in the Categories Parameter
        /// </summary>
        /// <param name="categories">The categories to save.</param>
        public static void Save(SettingCategories categories)
        {
            // Mirrors Load: zero saves every category in the same order. Otherwise exactly one
            // matching category is written, and any other value writes nothing.
            if ((int)categories == 0) // save everything
            {
                SaveLoginSettings();
                SaveGeneralSettings();
                SaveAudioSettings();
                SaveVideoSettings();
                SaveNetworkSettings();
                SaveAlertsSettings();
            }
            else if (categories == SettingCategories.GeneralSettings)
            {
                SaveGeneralSettings();
            }
            else if (categories == SettingCategories.AudioSettings)
            {
                SaveAudioSettings();
            }
            else if (categories == SettingCategories.VideoSettings)
            {
                SaveVideoSettings();
            }
            else if (categories == SettingCategories.NetworkSettings)
            {
                SaveNetworkSettings();
            }
            else if (categories == SettingCategories.LoginSettings)
            {
                SaveLoginSettings();
            }
            else if (categories == SettingCategories.AlertsSettings)
            {
                SaveAlertsSettings();
            }
        }
        #endregion

        #region Data Properties
        /// <summary>
        /// Each settings object can be replaced through its setter. Save writes whichever object is
        /// current, and most Save methods return early while their object is null.
        /// </summary>
        private static GeneralSettings varGeneral = null;
        public static GeneralSettings General
        {
            get { return varGeneral; }
            set { varGeneral = value; }
        }
        private static AudioSettings varAudio = null;
        public static AudioSettings Audio
        {
            get { return varAudio; }
            set { varAudio = value; }
        }
        private static VideoSettings varVideo = null;
        public static VideoSettings Video
        {
            get { return varVideo; }
            set { varVideo = value; }
        }
        private static NetworkSettings varNetwork = null;
        public static NetworkSettings Network
        {
            get { return varNetwork; }
            set { varNetwork = value; }
        }
        private static LoginSettings varLogin = null;
        public static LoginSettings Login
        {
            get { return varLogin; }
            set { varLogin = value; }
        }
        private static AlertsSettings varAlerts = null;
        public static AlertsSettings Alerts
        {
            get { return varAlerts; }
            set { varAlerts = value; }
        }
        /// <summary>
        /// Name of the current user, and the subkey segment under Software\Norlarix for every
        /// per-user category. Empty means no saved user, which makes Open build defaults.
        /// </summary>
        private static string varLastUser = "";
        #endregion
    }
}
