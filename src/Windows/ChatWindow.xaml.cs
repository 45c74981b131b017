/*
 * Code-behind for a multi-user chat window. It keeps the participant list and a message log, and
 * it drives the outgoing audio and video streams and per-user incoming streams through
 * NetworkManager, AudioStreamsManager and VideoStreamsManager. Network events arrive through the
 * public methods (Message, NewUser, UserLeave, and the stream Established and Disconnected
 * callbacks), while button, key and context-menu handlers start the same operations from the UI.
 * The audio and video buttons keep their state as a string in Tag: Off, Conecting, On, Closing or
 * N/A. A switch call moves a button into a disabled transient state, and the matching Established
 * or Disconnected callback completes the move. Most methods catch and log exceptions instead of
 * letting them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Reflection;

using Client.Network;
using Client.Network.Responses;
using Client.Tools;
using Client.Settings;
using Client.Video;
using Client.Audio;
using Client.History;

namespace Client
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Participants shown in listUsers through the binding made in the constructor. ChatUser
        /// objects are changed in place and then written back at their own index so the list
        /// redraws the row.
        /// </summary>
        ObservableCollection<ChatUser> varUsers = new ObservableCollection<ChatUser>();
        /// <summary>
        /// Set only in Window_Closed and exposed through IsClosed, so the owner can tell whether
        /// this window is finished.
        /// </summary>
        bool varIsClosed;

        /// <summary>
        /// Chat id taken from the last UpdateUsers call and passed to every stream connection and
        /// stream window. It stays 0 until UpdateUsers has run.
        /// </summary>
        ulong varChatID;

        /// <summary>
        /// Signature of the callback used to report that an incoming stream from a user has ended.
        /// </summary>
        public delegate void OnInStreamClosedDelegate(uint userid, StreamTypes type);
        /// <summary>
        /// Public field the constructor initialises to InStreamClosed. Other code can invoke it to
        /// clear a user's playback flags without a direct method reference.
        /// </summary>
        public OnInStreamClosedDelegate OnInStreamClosed;

        ContactsWindow varContactsWindowRef;

        /// <summary>
        /// Capture device index read from the video settings when the outgoing video connection is
        /// set up. StopDevice, DeviceControlPacket and the statistics timer all use this stored
        /// copy, so a later settings change does not redirect them to another device.
        /// </summary>
        int varDeviceIndex;

        /// <summary>
        /// Read once in the constructor, so changing the history setting later has no effect on an
        /// already open window.
        /// </summary>
        bool varWriteHistory;

        /// <summary>
        /// Preview window for the user's own camera. It is non-null only between
        /// VideoStreamConnectionEstablished and the disconnect or close that calls CloseLocal.
        /// </summary>
        VideoStreamWindow varLocalVideo;

        /// <summary>
        /// One-second timer that refreshes labelVideo with capture statistics. It runs only while
        /// the outgoing video is On.
        /// </summary>
        System.Windows.Threading.DispatcherTimer varTimer;

        /// <summary>
        /// Every log entry received or generated, kept in order so ShowTimeChanged can rebuild the
        /// visible log with or without timestamps.
        /// </summary>
        List<ChatMessageEntry> varMessages;

        public ChatWindow(ContactsWindow window)
        {
            InitializeComponent();

            // The timer is created here but not started. VideoStreamConnectionEstablished starts
            // it, and VideoStreamConnectionDisconnected stops it.
            varTimer = new System.Windows.Threading.DispatcherTimer();
            varTimer.Interval = new TimeSpan(0, 0, 1);
            varTimer.Tick += new EventHandler(Timer_Tick);

            OnInStreamClosed = new OnInStreamClosedDelegate(InStreamClosed);

            varIsClosed = false;

            varContactsWindowRef = window;

            // listUsers.Tag must be a non-null string before the first context-menu opening,
            // because listUsers_ContextMenuOpening calls ToString on it.
            listUsers.Tag = "";

            Binding binding = new Binding();
            binding.Source = varUsers;
            listUsers.SetBinding(ListView.ItemsSourceProperty, binding);

            // Captured once; see varWriteHistory.
            varWriteHistory = ClientSettings.General.SaveChatHistory;

            varMessages = new List<ChatMessageEntry>();

            // In Ctrl+Enter mode the TextBox accepts Return itself, so a plain Enter inserts a new
            // line. In Enter mode, textBoxMessage_KeyDown inserts the new line manually for
            // Ctrl+Enter.
            textBoxMessage.AcceptsReturn = ClientSettings.General.ChatSendShortcut == SendShortcuts.CtrlEnter;
        }

        void SendMessage(string message)
        {
            // Only leading spaces are removed; tabs and line breaks stay. For example, "   "
            // becomes "" and is dropped, while "  hi " is sent as "hi ".
            string trimmessage = message.TrimStart(' ');

            if (trimmessage.Length < 1)
                return;

            // Nothing is added to the log here; log lines come from Message, NewUser and
            // UserLeave.
            NetworkManager.SendTextMessage(trimmessage);
        }

        /// <summary>
        /// Appends an entry to the visible log using the caller's timestamp choice. When history is
        /// enabled, it also writes the entry to the history file, always with the time included.
        /// </summary>
        void AddMessageToLog(ChatMessageEntry entry, bool showtime)
        {
            textBoxLog.Text += entry.GetMessage(showtime);

            if (varWriteHistory)
            {
                // The history file is created on the first message that needs it.
                if (!HistoryManager.IsChatHistOpened)
                    HistoryManager.CreateChatHistoryFile();

                HistoryManager.WriteChatMessage(entry.GetMessage(true));
            }
        }

        /// <summary>
        /// Toggles the outgoing audio stream. From Off, it asks the network layer for an audio chat
        /// stream and waits for AudioStreamConnectionEstablished. From On, it closes the outgoing
        /// connection and waits for AudioStreamConnectionDisconnected. In both cases the button is
        /// disabled while the request is pending. Passing turnoff true forces the closing branch
        /// whatever the current Tag. With turnoff false, a click while in Conecting, Closing or N/A
        /// matches neither branch and does nothing.
        /// </summary>
        void SwitchAudio(bool turnoff)
        {
            try
            {
                if (buttonAudio.Tag.ToString() == "Off" && !turnoff)
                {
                    buttonAudio.Tag = "Conecting";

                    buttonAudio.ImageNormal = "../images/connecting.png";
                    buttonAudio.ImageHover = "../images/connecting.png";
                    buttonAudio.ImagePressed = "../images/connecting.png";

                    buttonAudio.IsEnabled = false;

                    NetworkManager.AddChatStream(StreamTypes.Audio);
                }
                else if (buttonAudio.Tag.ToString() == "On" || turnoff)
                {
                    buttonAudio.Tag = "Closing";

                    buttonAudio.ImageNormal = "../images/connecting.png";
                    buttonAudio.ImageHover = "../images/connecting.png";
                    buttonAudio.ImagePressed = "../images/connecting.png";

                    buttonAudio.IsEnabled = false;

                    NetworkManager.CloseOutStreamConnection(StreamTypes.Audio);
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Video counterpart of SwitchAudio, without a forced-off flag. Only the Off and On states
        /// react, so repeated requests while a transition is pending are ignored.
        /// </summary>
        void SwitchVideo()
        {
            try
            {
                if (buttonVideo.Tag.ToString() == "Off")
                {
                    buttonVideo.Tag = "Conecting";

                    buttonVideo.ImageNormal = "../images/connecting.png";
                    buttonVideo.ImageHover = "../images/connecting.png";
                    buttonVideo.ImagePressed = "../images/connecting.png";

                    buttonVideo.IsEnabled = false;

                    NetworkManager.AddChatStream(StreamTypes.Video);
                }
                else if (buttonVideo.Tag.ToString() == "On")
                {
                    buttonVideo.Tag = "Closing";

                    buttonVideo.ImageNormal = "../images/connecting.png";
                    buttonVideo.ImageHover = "../images/connecting.png";
                    buttonVideo.ImagePressed = "../images/connecting.png";

                    buttonVideo.IsEnabled = false;

                    NetworkManager.CloseOutStreamConnection(StreamTypes.Video);
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Rebuilds the visible log from varMessages with the current show-time setting, then
        /// scrolls to the end.
        /// </summary>
        public void ShowTimeChanged()
        {
            try
            {
                textBoxLog.Text = "";

                bool t = ClientSettings.General.ShowTimeInChatLog;

                // Only the visible log is rebuilt: the history file already holds these messages.
                foreach (ChatMessageEntry item in varMessages)
                    textBoxLog.Text += item.GetMessage(t);

                // LineCount counts displayed lines, and ScrollToLine takes a zero-based index, so
                // the last line is LineCount - 1.
                int l = textBoxLog.LineCount;
                textBoxLog.ScrollToLine(l - 1);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        public void UpdateMessageBox()
        {
            textBoxMessage.AcceptsReturn = ClientSettings.General.ChatSendShortcut == SendShortcuts.CtrlEnter;
        }

        /// <summary>
        /// Handles an incoming chat message. The message is attributed to the sender's current
        /// display name and logged. The name is returned through the out parameter so the caller
        /// can use it. If the sender is not in varUsers, First throws, the inner catch returns, and
        /// name stays "".
        /// </summary>
        public void Message(ChatMessageResponse response, out string name)
        {
            name = "";
            try
            {
                ChatUser user = null;

                try { user = varUsers.First(x => x.UserID == response.UserID); }
                catch { return; }

                ChatMessageEntry entry = new ChatMessageEntry(response.Message, user.Name);

                varMessages.Add(entry);

                AddMessageToLog(entry, ClientSettings.General.ShowTimeInChatLog);

                int l = textBoxLog.LineCount;
                textBoxLog.ScrollToLine(l - 1);

                name = user.Name;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Replaces the participant list and records the chat id. Because each user is re-added
        /// through NewUser, a full refresh writes a "has joined" line for every listed user,
        /// including users who were already present.
        /// </summary>
        public void UpdateUsers(ulong chatid, Dictionary<uint, string> users)
        {
            try
            {
                varChatID = chatid;
                varUsers.Clear();

                foreach (uint id in users.Keys)
                    NewUser(id, users[id]);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Adds a participant and logs a join line with no sender name. Duplicate ids are not
        /// checked; a second entry with the same id would be added, and lookups by id find the
        /// first one.
        /// </summary>
        public void NewUser(uint userid, string name)
        {
            try
            {
                varUsers.Add(new ChatUser(userid, name));

                ChatMessageEntry entry = new ChatMessageEntry("User " + name + " has joined chat.", "");

                varMessages.Add(entry);

                AddMessageToLog(entry, ClientSettings.General.ShowTimeInChatLog);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Logs the leave line before removing the user, since the line needs the user's name. An
        /// unknown id returns without logging.
        /// </summary>
        public void UserLeave(uint userid)
        {
            ChatUser user;

            try
            {
                user = null;
                try { user = varUsers.First(x => x.UserID == userid); }
                catch { return; }

                ChatMessageEntry entry = new ChatMessageEntry("User " + user.Name +
                                                              " has left chat.", "");

                varMessages.Add(entry);

                AddMessageToLog(entry, ClientSettings.General.ShowTimeInChatLog);

                varUsers.Remove(user);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Renames in place and writes the object back to refresh the list row. No log line is
        /// written for a rename.
        /// </summary>
        public void UserRenamed(uint userid, string name)
        {
            try
            {
                ChatUser user = null;
                try { user = varUsers.First(x => x.UserID == userid); }
                catch { return; }

                int idx = varUsers.IndexOf(user);

                user.Name = name;

                varUsers[idx] = user;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// FirstOrDefault returns null when no participant has this id, so an unknown id gives
        /// false instead of an exception.
        /// </summary>
        public bool IsUserInChat(uint userid)
        {
            return (varUsers.FirstOrDefault(x => x.UserID == userid) != null);
        }

        /// <summary>
        /// Stores where a user's stream can be reached. Any stream type other than Audio is stored
        /// as video info. Unknown users are ignored.
        /// </summary>
        public void AddChatStream(ServerStreamInfo info)
        {
            ChatUser user;

            try
            {
                user = varUsers.FirstOrDefault(x => x.UserID == info.UserID);

                if (user == null)
                    return;
                
                if (info.StreamType == StreamTypes.Audio)
                    user.AudioInfo = info;
                else
                    user.VideoInfo = info;

                int idx = varUsers.IndexOf(user);

                varUsers[idx] = user;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }

        }

        /// <summary>
        /// Clears the stored stream info and the matching playing flag for that user. RecordAudio
        /// is left as it is.
        /// </summary>
        public void RemoveChatStream(uint userid, StreamTypes type)
        {
            ChatUser user;

            try
            {
                user = varUsers.FirstOrDefault(x => x.UserID == userid);

                if (user == null)
                    return;

                if (type == StreamTypes.Audio)
                {
                    user.AudioInfo = null;
                    user.AudioOn = false;
                }
                else
                {
                    user.VideoInfo = null;
                    user.VideoOn = false;
                }

                int idx = varUsers.IndexOf(user);

                varUsers[idx] = user;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Merges server stream info into the participants. A user is updated only for the
        /// dictionaries that contain its id; absent keys leave earlier info in place. For example,
        /// with audio = {5: a} and video empty, user 5 gets AudioInfo = a and keeps its VideoInfo,
        /// and user 7 is untouched.
        /// </summary>
        public void UpdateStreamsInfo(Dictionary<uint, ServerStreamInfo> audio, Dictionary<uint, ServerStreamInfo> video)
        {
            try
            {
                ServerStreamInfo audioinfo = null;
                ServerStreamInfo videoinfo = null;

                for (int i = 0; i < varUsers.Count; i++)
                {
                    ChatUser user = varUsers[i];

                    bool h = audio.TryGetValue(user.UserID, out audioinfo);
                    bool hh = video.TryGetValue(user.UserID, out videoinfo);

                    if (h)
                        user.AudioInfo = audioinfo;

                    if (hh)
                        user.VideoInfo = videoinfo;

                    varUsers[i] = user;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Called once the audio chat stream is accepted. It opens the outgoing provider
        /// connection, starts capture, and moves the button to On. If the audio device object is
        /// missing or any step throws, the catch closes the outgoing audio connection instead.
        /// </summary>
        public void AudioStreamConnectionEstablished()
        {
            try
            {
                // Throwing here sends control to the catch, which tears the connection down.
                if (AudioStreamsManager.DS == null)
                    throw new Exception("AudioStreamsManager.DS is not initialized.");

                NetworkManager.InitOutStreamConnection(ClientType.StreamProvider, varChatID, NetworkManager.CurrentUser.ID,
                                                  StreamTypes.Audio);

                AudioStreamsManager.DS.StartCapture();

                buttonAudio.Tag = "On";

                buttonAudio.ImageNormal = "../images/audio_on.png";
                buttonAudio.ImageHover = "../images/audio_on.png";
                buttonAudio.ImagePressed = "../images/audio_on.png";

                buttonAudio.IsEnabled = true;
            }
            catch (Exception ex)
            {
                NetworkManager.CloseOutStreamConnection(StreamTypes.Audio);
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Ends the outgoing audio: capture stops, the chat stream is withdrawn, and the button
        /// returns to Off and is enabled again.
        /// </summary>
        public void AudioStreamConnectionDisconnected()
        {
            try
            {
                if (AudioStreamsManager.DS != null)
                    AudioStreamsManager.DS.StopCapture();

                NetworkManager.RemoveChatStream(StreamTypes.Audio);

                buttonAudio.Tag = "Off";

                buttonAudio.ImageNormal = "../images/audio_off.png";
                buttonAudio.ImageHover = "../images/audio_off.png";
                buttonAudio.ImagePressed = "../images/audio_off.png";

                buttonAudio.IsEnabled = true;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Forwards a control byte from the stream connection to the audio device. It is ignored
        /// when there is no device or the button is Off; any other Tag, including Conecting, still
        /// forwards it.
        /// </summary>
        public void AudioStreamConnectionControlPacket(byte control)
        {
            try
            {
                if (AudioStreamsManager.DS == null || buttonAudio.Tag.ToString() == "Off")
                    return;

                AudioStreamsManager.DS.DeviceControlPacket(control);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Called once the video chat stream is accepted. It opens the outgoing connection, creates
        /// the hidden local preview window, and starts the capture device with the window's frame
        /// callback. If the device fails to start, the button goes to Closing and the connection is
        /// closed. On success, the statistics timer starts and the button becomes On.
        /// </summary>
        public void VideoStreamConnectionEstablished()
        {
            try
            {
                NetworkManager.InitOutStreamConnection(ClientType.StreamProvider, varChatID, NetworkManager.CurrentUser.ID,
                                                  StreamTypes.Video);


                varDeviceIndex = ClientSettings.Video.DeviceIndex;

                varLocalVideo = new VideoStreamWindow(NetworkManager.CurrentUser.Name, varChatID, NetworkManager.CurrentUser.ID, this);
                varLocalVideo.IsLocalStream = true;

                // StartDevice returns false on failure instead of throwing, so that case is
                // handled by the branch below and not by the catch.
                bool res = VideoStreamsManager.StartDevice(varDeviceIndex, varLocalVideo.OnSampleGrabbed);

                if (!res)
                {
                    buttonVideo.Tag = "Closing";
                    // On this path the button's Content is set, while the other state changes here
                    // set the image properties.
                    buttonVideo.Content = "Closing";

                    buttonVideo.IsEnabled = false;

                    NetworkManager.CloseOutStreamConnection(StreamTypes.Video);
                }
                else
                {
                    varTimer.Start();

                    // The preview window receives the configured capture size only after the
                    // device has started successfully.
                    varLocalVideo.VideoWidth = ClientSettings.Video.Width;
                    varLocalVideo.VideoHeight = ClientSettings.Video.Height;

                    buttonVideo.Tag = "On";

                    buttonVideo.ImageNormal = "../images/video_on.png";
                    buttonVideo.ImageHover = "../images/video_on.png";
                    buttonVideo.ImagePressed = "../images/video_on.png";

                    buttonVideo.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // As for audio, the half-open outgoing video connection is closed, so the button
                // does not stay disabled in "Conecting".
                NetworkManager.CloseOutStreamConnection(StreamTypes.Video);
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Reverses VideoStreamConnectionEstablished: the timer and device stop, the stream is
        /// withdrawn, the button returns to Off, and the local preview is closed and released.
        /// </summary>
        public void VideoStreamConnectionDisconnected()
        {
            try
            {
                varTimer.Stop();

                VideoStreamsManager.StopDevice(varDeviceIndex);

                NetworkManager.RemoveChatStream(StreamTypes.Video);

                buttonVideo.Tag = "Off";

                buttonVideo.ImageNormal = "../images/video_off.png";
                buttonVideo.ImageHover = "../images/video_off.png";
                buttonVideo.ImagePressed = "../images/video_off.png";

                buttonVideo.IsEnabled = true;

                varLocalVideo.CloseLocal();
                varLocalVideo = null;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Forwards a control byte to the capture device recorded in varDeviceIndex, unless the
        /// video button is Off.
        /// </summary>
        public void VideoStreamConnectionControlPacket(byte control)
        {
            try
            {
                if (buttonVideo.Tag.ToString() == "Off")
                    return;

                VideoStreamsManager.DeviceControlPacket(varDeviceIndex, control);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Clears a participant's playback flags after an incoming stream ends. Ending audio also
        /// stops its recording flag. Each flag is cleared only if the user still reports that
        /// stream as available. The user is then written back so the list row refreshes.
        /// </summary>
        public void InStreamClosed(uint userid, StreamTypes type)
        {
            ChatUser user;

            try
            {
                user = varUsers.FirstOrDefault(x => x.UserID == userid);

                if (user == null)
                    return;

                if (type == StreamTypes.Audio && user.HasAudio)
                {
                    user.AudioOn = false;
                    user.RecordAudio = false;
                }

                if (type == StreamTypes.Video && user.HasVideo)
                    user.VideoOn = false;


                int idx = varUsers.IndexOf(user);

                varUsers[idx] = user;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }

        }

        /// <summary>
        /// Tears down both media directions on close without checking whether either one was
        /// started. Devices stop first, then the chat streams are withdrawn, then the outgoing
        /// connections close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                VideoStreamsManager.StopDevice(varDeviceIndex);

                if (AudioStreamsManager.DS != null)
                    AudioStreamsManager.DS.StopCapture();

                if (varLocalVideo != null)
                {
                    varLocalVideo.CloseLocal();
                    varLocalVideo = null;
                }

                NetworkManager.RemoveChatStream(StreamTypes.Video);
                NetworkManager.RemoveChatStream(StreamTypes.Audio);

                NetworkManager.CloseOutStreamConnection(StreamTypes.Video);
                NetworkManager.CloseOutStreamConnection(StreamTypes.Audio);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// After the window is gone, it marks it closed, detaches the capture-crash handler, tells
        /// the server the user left the chat, and closes the chat history file and media session.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                varIsClosed = true;

                if (AudioStreamsManager.DS != null)
                    AudioStreamsManager.DS.CaptureWorkerCrashed -= new EventHandler(DS_CaptureWorkerCrashed);

                NetworkManager.SendChatExit();

                HistoryManager.CloseChatHistoryFile();
                HistoryManager.CloseMediaSession();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Sets the initial button states from device availability. Audio needs both input and
        /// output; video needs only input. If the settings ask for it, each stream is started at
        /// once.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            buttonAudio.IsEnabled = ClientSettings.AudioInAvailable && ClientSettings.AudioOutAvailable;
            buttonAudio.Tag = buttonAudio.IsEnabled ? "Off" : "N/A";

            if (buttonAudio.IsEnabled)
            {
                buttonAudio.ImageNormal = "../images/audio_off.png";
                buttonAudio.ImageHover = "../images/audio_off.png";
                buttonAudio.ImagePressed = "../images/audio_off.png";
            }
            else
            {
                buttonAudio.ImageNormal = "../images/audio_notavailable.png";
                buttonAudio.ImageHover = "../images/audio_notavailable.png";
                buttonAudio.ImagePressed = "../images/audio_notavailable.png";
            }


            if (ClientSettings.AudioInAvailable && ClientSettings.AudioOutAvailable && ClientSettings.Audio.AudioAuto)
                SwitchAudio(false);


            buttonVideo.IsEnabled = ClientSettings.VideoInAvailable;
            buttonVideo.Tag = buttonVideo.IsEnabled ? "Off" : "N/A";

            if (buttonVideo.IsEnabled)
            {
                buttonVideo.ImageNormal = "../images/video_off.png";
                buttonVideo.ImageHover = "../images/video_off.png";
                buttonVideo.ImagePressed = "../images/video_off.png";
            }
            else
            {
                buttonVideo.ImageNormal = "../images/video_notavailable.png";
                buttonVideo.ImageHover = "../images/video_notavailable.png";
                buttonVideo.ImagePressed = "../images/video_notavailable.png";
            }


            if (ClientSettings.VideoInAvailable &&
                ClientSettings.Video.VideoAuto)
                SwitchVideo();


            if (ClientSettings.General.AutoRecordStreams)
                HistoryManager.StartNewMediaSession();

            // Removing before adding keeps a single subscription if Loaded runs more than once.
            // Removal works because delegates built from the same instance method compare equal.
            if (AudioStreamsManager.DS != null)
            {
                AudioStreamsManager.DS.CaptureWorkerCrashed -= new EventHandler(DS_CaptureWorkerCrashed);
                AudioStreamsManager.DS.CaptureWorkerCrashed += new EventHandler(DS_CaptureWorkerCrashed);
            }
        }

        /// <summary>
        /// Sends the current text and then clears the box. The box is cleared even when SendMessage
        /// drops a blank message.
        /// </summary>
        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SendMessage(textBoxMessage.Text);
                textBoxMessage.Text = "";
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        private void buttonVideo_Click(object sender, RoutedEventArgs e)
        {
            SwitchVideo();
        }



        private void buttonAudio_Click(object sender, RoutedEventArgs e)
        {
            SwitchAudio(false);
        }

        private void buttonHistory_Click(object sender, RoutedEventArgs e)
        {
            varContactsWindowRef.ShowHistory();
        }

        public bool IsClosed { get { return varIsClosed; } }

        /// <summary>
        /// Applies the send shortcut setting. In Ctrl+Enter mode, Ctrl+Enter sends. In Enter mode,
        /// plain Enter sends, and Ctrl+Enter inserts a line break at the caret because
        /// AcceptsReturn is off. A send marks the key as handled so the TextBox does not also add a
        /// new line.
        /// </summary>
        private void textBoxMessage_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    if (e.KeyboardDevice.IsKeyDown(Key.RightCtrl) || e.KeyboardDevice.IsKeyDown(Key.LeftCtrl))
                    {
                        if (ClientSettings.General.ChatSendShortcut == SendShortcuts.CtrlEnter)
                        {
                            SendMessage(textBoxMessage.Text);
                            textBoxMessage.Text = "";

                            e.Handled = true;
                        }
                        else
                        {
                            // The caret target is computed before the insert. For example, with
                            // text "ab" and the caret at 1, the text becomes "a" + NewLine + "b"
                            // and the caret moves to 1 + 2 = 3 on Windows, just after the break.
                            int l = textBoxMessage.CaretIndex + Environment.NewLine.Length;
                            textBoxMessage.Text = textBoxMessage.Text.Insert(textBoxMessage.CaretIndex,
                                                                             Environment.NewLine);
                            textBoxMessage.CaretIndex = l;
                        }
                    }
                }

                if (e.Key == Key.Enter &&
                    !e.KeyboardDevice.IsKeyDown(Key.RightCtrl) &&
                    !e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) && ClientSettings.General.ChatSendShortcut == SendShortcuts.Enter)
                {
                    SendMessage(textBoxMessage.Text);
                    textBoxMessage.Text = "";

                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }

        }

        /// <summary>
        /// Builds the participant menu only when the preview right-click handler has set Tag to
        /// "UnderItem" and an item is selected; otherwise the menu is hidden. Tag is reset at the
        /// end, so a menu opened without that right-click, for example from the keyboard, stays
        /// collapsed.
        /// </summary>
        private void listUsers_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                if (listUsers.Tag.ToString() == "UnderItem")
                {
                    if (listUsers.SelectedItem != null)
                    {
                        menuUsers.Visibility = Visibility.Visible;

                        ChatUser user = listUsers.SelectedItem as ChatUser;

                        // For the user's own entry, Listen, Add contact and Instant Message are
                        // hidden. View stays available and controls the local preview window.
                        menuItemListen.Visibility = user.UserID == NetworkManager.CurrentUser.ID
                                                        ? Visibility.Collapsed
                                                        : Visibility.Visible;

                        menuItemRecordAudio.Header = user.RecordAudio ? "Stop Record Audio" : "Record Audio";

                        menuItemRecordAudio.IsEnabled = user.HasAudio && user.AudioOn;
                        menuItemListen.IsEnabled = user.HasAudio;
                        menuItemView.IsEnabled = user.HasVideo;

                        menuItemAddContact.IsEnabled = !varContactsWindowRef.IsUserInContactList(user.UserID);
                        menuItemAddContact.IsEnabled &= !(user.UserID == NetworkManager.CurrentUser.ID);

                        menuItemAddContact.Visibility = user.UserID == NetworkManager.CurrentUser.ID
                                                            ? Visibility.Collapsed
                                                            : Visibility.Visible;

                        menuItemSendMessage.Header = "Instant Message to " + user.Name;

                        menuItemSendMessage.Visibility = user.UserID == NetworkManager.CurrentUser.ID
                                                             ? Visibility.Collapsed
                                                             : Visibility.Visible;

                        // The headers depend on the enabled state first and the playing flag
                        // second. For example, HasAudio true and AudioOn false gives "Listen", and
                        // HasAudio false gives "No Audio".
                        menuItemListen.Header = menuItemListen.IsEnabled ? user.AudioOn ? "Stop Audio" : "Listen" : "No Audio";
                        menuItemView.Header = menuItemView.IsEnabled ? user.VideoOn ? "Stop Video" : "View" : "No Video";
                        menuItemAddContact.Header = menuItemAddContact.IsEnabled ? "Add " + user.Name + " to contacts" : "Add contact";
                    }
                    else
                        menuUsers.Visibility = Visibility.Collapsed;
                }
                else
                    menuUsers.Visibility = Visibility.Collapsed;

                listUsers.Tag = "";
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Records that the menu is being opened by a right-click on the list; ContextMenuOpening
        /// reads this flag and then clears it.
        /// </summary>
        private void listUsers_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            listUsers.Tag = "UnderItem";
        }

        /// <summary>
        /// Toggles listening to the selected user. If the user is already playing, it closes the
        /// incoming audio connection. Otherwise it marks the user as playing, opens the incoming
        /// stream into a new player at the address and port stored from AddChatStream or
        /// UpdateStreamsInfo, and starts recording when automatic recording is on.
        /// </summary>
        private void menuItemListen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listUsers.SelectedItem == null)
                    return;

                ChatUser user = listUsers.SelectedItem as ChatUser;

                if (user.AudioOn)
                    NetworkManager.CloseInAudioStreamConnection(user.UserID);
                else
                {
                    int idx = varUsers.IndexOf(user);

                    // The flag is set and written back before the device check, so the check below
                    // must undo both if the device is missing.
                    user.AudioOn = true;

                    varUsers[idx] = user;

                    if (AudioStreamsManager.DS == null)
                    {
                        user.AudioOn = false;
                        varUsers[idx] = user;
                        throw new Exception("AudioStreamsManager.DS is not initialized on listen.");
                    }

                    InAudioStreamPlayer player = new InAudioStreamPlayer(varChatID, user.UserID, this, AudioStreamsManager.DS);
                    NetworkManager.OpenInAudioStreamConnection(user.UserID, user.AudioInfo.Address, user.AudioInfo.Port, player);

                    if (ClientSettings.General.AutoRecordStreams)
                    {
                        if (!HistoryManager.IsMediaSessionStarted)
                            HistoryManager.StartNewMediaSession();

                        MediaEntry entry = HistoryManager.AddAudioEntry(user.Name);
                        // RecordAudio takes the result of StartRecordAudioStream, so a recording
                        // that did not start leaves the flag false.
                        user.RecordAudio = NetworkManager.StartRecordAudioStream(user.UserID, entry);

                        varUsers[idx] = user;
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Toggles video for the selected user. For the user's own entry, it only shows or hides
        /// the local preview and uses InStreamClosed to clear the flag. For others, it opens an
        /// incoming connection into a new VideoStreamWindow, or closes that connection.
        /// </summary>
        private void menuItemView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listUsers.SelectedItem == null)
                    return;

                ChatUser user = listUsers.SelectedItem as ChatUser;

                if (user.VideoOn)
                {
                    if (user.UserID == NetworkManager.CurrentUser.ID)
                    {
                        varLocalVideo.Hide();
                        InStreamClosed(user.UserID, StreamTypes.Video);
                    }
                    else
                        NetworkManager.CloseInVideoStreamConnection(user.UserID);
                }
                else
                {
                    int idx = varUsers.IndexOf(user);

                    user.VideoOn = true;

                    varUsers[idx] = user;

                    if (user.UserID == NetworkManager.CurrentUser.ID)
                    {
                        varLocalVideo.Show();
                    }
                    else
                    {
                        VideoStreamWindow video = new VideoStreamWindow(user.Name, varChatID, user.UserID, this);
                        NetworkManager.OpenInVideoStreamConnection(user.UserID, user.VideoInfo.Address, user.VideoInfo.Port, video);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Hands the selected participant to the contacts window to start a one-to-one chat.
        /// </summary>
        private void menuItemSendMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listUsers.SelectedItem == null)
                    return;

                ChatUser user = listUsers.SelectedItem as ChatUser;

                varContactsWindowRef.StartPrivateChat(user.UserID, user.Name);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Sends a contact request with a fixed message to the selected participant. Whether the
        /// menu item is enabled was decided in ContextMenuOpening.
        /// </summary>
        private void menuItemAddContact_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listUsers.SelectedItem == null)
                    return;

                ChatUser user = listUsers.SelectedItem as ChatUser;

                NetworkManager.AddToContactList(user.UserID, "Please, let me add you to my contacts list.");
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Starts or stops recording the selected user's incoming audio. Starting opens a media
        /// session if none exists and adds a history entry first. Stopping clears the flag without
        /// checking the result.
        /// </summary>
        private void menuItemRecordAudio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listUsers.SelectedItem == null)
                    return;

                ChatUser user = listUsers.SelectedItem as ChatUser;
                int idx = varUsers.IndexOf(user);

                if (!user.RecordAudio)
                {
                    if (!HistoryManager.IsMediaSessionStarted)
                        HistoryManager.StartNewMediaSession();

                    MediaEntry entry = HistoryManager.AddAudioEntry(user.Name);
                    user.RecordAudio = NetworkManager.StartRecordAudioStream(user.UserID, entry);
                }
                else
                {
                    NetworkManager.StopRecordAudioStream(user.UserID);
                    user.RecordAudio = false;
                }

                varUsers[idx] = user;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Runs once a second while the outgoing video is On. It shows capture throughput and frame
        /// rate and leaves the label unchanged when no statistics are available yet. For example,
        /// 512.5 and 25 are shown as "512.50 kBit/s  25.00 Frm/s"; the N2 format uses the current
        /// culture's separators.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs args)
        {
            try
            {
                VideoStatistics.Values v = VideoStreamsManager.GetDeviceStatisctics(varDeviceIndex);

                if (v == null)
                    return;

                labelVideo.Content = v.BitsPerSecond.ToString("N2") + " kBit/s  " +
                                     v.FramesPerSecond.ToString("N2") + " Frm/s";
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// When the capture worker fails, audio is forced into the closing path through
        /// SwitchAudio(true), whatever state the button shows.
        /// </summary>
        private void DS_CaptureWorkerCrashed(object sender, EventArgs e)
        {
            SwitchAudio(true);
        }
    }
}
