using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Reflection;

using Client.Network;
using Client.Tools;
using Client.Settings;
using Client.History;

namespace Client
{
    /// <summary>
    /// Instant-message conversation with one contact. The server delivers only the contact's
    /// messages, so the user's own lines are added to the log when they are sent.
    /// </summary>
    public partial class InstantMessageWindow
    {
        uint varUserID;
        string varUserName;
        bool varIsClosed;

        /// <summary>
        /// True only when private history saving was on at window creation and the log file was
        /// opened, so the window closes only a file it opened itself.
        /// </summary>
        bool varWriteHistory;

        /// <summary>
        /// Every entry shown in the log, kept in arrival order so the log text can be rebuilt when
        /// the time display setting changes.
        /// </summary>
        List<ChatMessageEntry> varMessages;

        public InstantMessageWindow(uint userid, string name)
        {
            InitializeComponent();

            varIsClosed = false;

            varUserID = userid;
            varUserName = name;
            Title = "Chat with " + name;

            varMessages = new List<ChatMessageEntry>();

            // The file is opened here rather than in Loaded, since callers add the first message
            // right after Show.
            varWriteHistory = ClientSettings.General.SavePrivateChatHistory &&
                              HistoryManager.CreateInstantChatHistoryFile(userid, name);

            textBoxMessage.AcceptsReturn = ClientSettings.General.ChatSendShortcut == SendShortcuts.CtrlEnter;
        }

        public bool IsClosed { get { return varIsClosed; } }

        /// <summary>
        /// Only leading spaces are trimmed before the empty check, as in ChatWindow.
        /// </summary>
        void SendMessage(string message)
        {
            string trimmessage = message.TrimStart(' ');

            if (trimmessage.Length < 1)
                return;

            NetworkManager.SendInstantMessage(varUserID, trimmessage);

            AddMessage(new ChatMessageEntry(trimmessage, NetworkManager.CurrentUser.Name));
        }

        /// <summary>
        /// Stores the entry, appends it to the visible log and, when history is written, to the
        /// history file in the timestamped form.
        /// </summary>
        void AddMessage(ChatMessageEntry entry)
        {
            varMessages.Add(entry);

            textBoxLog.Text += entry.GetMessage(ClientSettings.General.ShowTimeInChatLog);
            textBoxLog.ScrollToEnd();

            if (varWriteHistory)
                HistoryManager.WriteInstantChatMessage(varUserID, entry.GetMessage(true));
        }

        public void AddMessageFromFarPoint(string message, DateTime date)
        {
            try
            {
                AddMessage(new ChatMessageEntry(message, varUserName, date));
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Lines already in the log keep the old name; only the title and new lines use the new
        /// one.
        /// </summary>
        public void UserRenamed(string newName)
        {
            varUserName = newName;
            Title = "Chat with " + newName;
        }

        /// <summary>
        /// Rebuilds the log from varMessages with the current time setting. The history file is
        /// not touched, since every entry was written to it when it arrived.
        /// </summary>
        public void ShowTimeChanged()
        {
            try
            {
                bool t = ClientSettings.General.ShowTimeInChatLog;

                string text = "";
                foreach (ChatMessageEntry item in varMessages)
                    text += item.GetMessage(t);

                textBoxLog.Text = text;
                textBoxLog.ScrollToEnd();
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

        /// <summary>
        /// In Ctrl+Enter mode, Ctrl+Enter sends. In Enter mode, plain Enter sends and Ctrl+Enter
        /// inserts a new line at the caret, since the box does not accept returns then.
        /// </summary>
        private void textBoxMessage_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key != Key.Enter)
                    return;

                bool ctrl = e.KeyboardDevice.IsKeyDown(Key.RightCtrl) || e.KeyboardDevice.IsKeyDown(Key.LeftCtrl);

                if (ctrl == (ClientSettings.General.ChatSendShortcut == SendShortcuts.CtrlEnter))
                {
                    SendMessage(textBoxMessage.Text);
                    textBoxMessage.Text = "";

                    e.Handled = true;
                }
                else if (ctrl)
                {
                    int l = textBoxMessage.CaretIndex + Environment.NewLine.Length;
                    textBoxMessage.Text = textBoxMessage.Text.Insert(textBoxMessage.CaretIndex,
                                                                     Environment.NewLine);
                    textBoxMessage.CaretIndex = l;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// IsClosed becomes true here, after the window is gone, and the history file opened by
        /// the constructor is closed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                varIsClosed = true;

                if (varWriteHistory)
                    HistoryManager.CloseInstantChatHistoryFile(varUserID);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }
    }
}
