namespace Client.Settings
{
    /// <summary>
    /// Contains values showing the current general settings.
    /// </summary>
    /// <remarks>
    /// Values include :
    /// Save chat History - if true, the user has the option to view previous conversations, else, no history to be viewed
    /// Save private history - if true, the user has the option to view previous conversations, else, no history to be viewed
    /// </remarks>
    class GeneralSettings
    {
        #region Constructor
        /// <summary>
        /// All values are fixed at construction. ShowTimeInChatLog, ChatSendShortcut and
        /// AutoRecordStreams have getters only, so changing them needs a new instance.
        /// </summary>
        public GeneralSettings(bool savehist, bool saveprivatehist,bool runatstart,bool showtime,SendShortcuts shortcut,bool autorecord)
        {
            varSaveChatHistory = savehist;
            varSavePrivateChatHistory = saveprivatehist;
            varRunAtStartup = runatstart;
            varShowTimeInChatLog = showtime;
            varChatSendShortcut = shortcut;
            varAutoRecordStreams = autorecord;
        }
        #endregion

        #region Properties
        private bool varSaveChatHistory;
        public bool SaveChatHistory { get{ return varSaveChatHistory;}
            set { varSaveChatHistory = value; }
        }
        private bool varSavePrivateChatHistory;
        public bool SavePrivateChatHistory
        {
            get { return varSavePrivateChatHistory; }
            set { varSavePrivateChatHistory = value; }
        }
        private bool varRunAtStartup;
        /// <summary>
        /// Setting this only changes the value in memory. The Run entry is added or removed on the
        /// next Save of the general settings.
        /// </summary>
        public bool RunAtStartup
        {
            get { return varRunAtStartup; }
            set { varRunAtStartup = value; }
        }
        private bool varShowTimeInChatLog;
        public bool ShowTimeInChatLog
        {
            get { return varShowTimeInChatLog; }
        }
        private SendShortcuts varChatSendShortcut;
        public SendShortcuts ChatSendShortcut
        {
            get { return varChatSendShortcut; }
        }
        private bool varAutoRecordStreams;
        public bool AutoRecordStreams
        {
            get { return varAutoRecordStreams; }
        }
        #endregion
    }

    /// <summary>
    /// Enumerates the types of send shortcuts a user can set.  'Send' means 'speak in an open conversation', or 'perform an instant message activity'
    /// </summary>
    public enum SendShortcuts
    {
        /// <summary>
        /// Send by Pressing Enter (normal)
        /// </summary>
        Enter,
        /// <summary>
        /// Pressing Ctrl+Enter sends
        /// </summary>
        CtrlEnter
    }
}
