/*
 * Serves as the client's main window. It keeps the signed-in user's contacts in an observable
 * collection shown through a grouped and sorted view, and routes server notifications to the chat,
 * instant-message and notice windows. The constructor binds the list view, creates the tray icon
 * and a 30-second ping timer, and subscribes each public delegate field to a private handler. Each
 * handler casts its object argument to a response type, updates the contact collection or an open
 * window, and logs any exception instead of letting it escape. LoginOK calls AdjustGUI(true),
 * which starts pinging, and then requests contacts; Disconnected and LogoutOK call
 * AdjustGUI(false), which closes child windows and clears contacts and notices before the
 * connection is closed. Closing the window only hides it unless varClosingAllowed is set, and
 * Window_Closed shuts the application down while varShutdownApp is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Input;
using System.Collections.ObjectModel;

using Client;
using Client.Audio;
using Client.Network;
using Client.Network.Responses;
using Client.Settings;
using Client.Tools;

using CColor = System.Windows.Media.Color;
using FForm = System.Windows.Forms.NotifyIcon;
using FElements = System.Windows.Forms;
using FDrawing = System.Drawing;

namespace Client
{
    public partial class ContactsWindow : Client.Controls.SkinnedWindow
    {
        /// <summary>
        /// Starts true, and the shown code only ever assigns true, so Window_Closed shuts down the
        /// whole application whenever this window really closes.
        /// </summary>
        private bool varShutdownApp = true;
        /// <summary>
        /// Source collection behind listContacts. ContactList skips the current user's ID when it
        /// fills this collection, and lookups throughout use FirstOrDefault by UserID, so the first
        /// entry with a matching ID is the one that is used.
        /// </summary>
        private ObservableCollection<Contact> varContacts = new ObservableCollection<Contact>();
        /// <summary>
        /// One InstantMessageWindow per user ID. A closed window stays in the dictionary until a
        /// new message or StartPrivateChat replaces it, or until AdjustGUI(false) clears the whole
        /// dictionary on logout.
        /// </summary>
        private Dictionary<uint, InstantMessageWindow> varInstantChats = new Dictionary<uint, InstantMessageWindow>();

        /// <summary>
        /// Most recently created notice window. OnCurrentNoticeChanged checks it so that an urgent
        /// notice does not open a second window while one is still open.
        /// </summary>
        private NoticeWindow varNoticeWindow = null;

        /// <summary>
        /// Holds a value only while a settings dialog is open; both settings handlers reset it to
        /// null after ShowDialog returns.
        /// </summary>
        private SettingsWindow varSettingsWindow = null;
        /// <summary>
        /// The single group-chat window, created when ActionResult reports ChatCreated or
        /// ChatAdded. Every chat handler checks that it is non-null and not IsClosed before
        /// forwarding, so a chat event that arrives with no open chat is dropped.
        /// </summary>
        private ChatWindow varChatWindow = null;
        /// <summary>
        /// Created on the first ShowLogin and reused afterwards; Window_Closing calls CloseEx on it
        /// and clears the reference.
        /// </summary>
        private LoginWindow varLoginWindow = null;
        /// <summary>
        /// Notice queue. Its CurrentChanged event drives the notices menu item and the urgent
        /// pop-up in OnCurrentNoticeChanged.
        /// </summary>
        private Notices varNotices = null;
        /// <summary>
        /// Created on the first ShowHistory and reused; closed with CloseEx only on a real exit.
        /// </summary>
        private HistoryWindow varHistoryWindow = null;

        private FForm varNotifyIcon; // tray icon
        /// <summary>
        /// Comes from the window resource "TrayMenuHolder". Its ContextMenu is opened at the mouse
        /// on a right-click of the tray icon, and AdjustGUI relabels its menuItemLogout entry.
        /// </summary>
        private Window varTrayMenuHolder; // tray menu

        /// <summary>
        /// False by default. Only menuItemExit_Click and LoginOK with no current user set it, and
        /// the shown code never resets it.
        /// </summary>
        private bool varClosingAllowed;

        /// <summary>
        /// Fires every 30 seconds to call NetworkManager.Ping. It runs only between AdjustGUI(true)
        /// and AdjustGUI(false).
        /// </summary>
        DispatcherTimer varPingTimer;

        /// <summary>
        /// Public notification hooks, each subscribed in the constructor to the private handler of
        /// the same base name. Each takes the response as a plain object, which the handler casts
        /// to the type it expects.
        /// </summary>
        public Network.OnNetworkNotify OnDisconnected;
        public Network.OnNetworkNotify OnLogoutOK;
        public Network.OnNetworkNotify OnContactList;
        public Network.OnNetworkNotify OnContactStatusChanged;
        public Network.OnNetworkNotify OnSearchContactResults;
        public Network.OnNetworkNotify OnHandleAddToContacts;
        public Network.OnNetworkNotify OnAddToContactsResult;
        public Network.OnNetworkNotify OnContactRemoved;
        public Network.OnNetworkNotify OnContactAdded;
        public Network.OnNetworkNotify OnChatInvited;
        public Network.OnNetworkNotify OnChatAccepted;
        public Network.OnNetworkNotify OnChatDeclined;
        public Network.OnNetworkNotify OnChatList;
        public Network.OnNetworkNotify OnChatNewUser;
        public Network.OnNetworkNotify OnChatUserLeave;
        public Network.OnNetworkNotify OnChatMessage;
        public Network.OnNetworkNotify OnActionResult;
        public Network.OnNetworkNotify OnChatStreamAdded;
        public Network.OnNetworkNotify OnChatStreamAddInfo;
        public Network.OnNetworkNotify OnChatStreamRemoved;
        public Network.OnNetworkNotify OnChatStreamsList;
        public Network.OnNetworkNotify OnInstantMessage;
        public Network.OnNetworkNotify OnOfflineMessage;
        public Network.OnNetworkNotify OnAudioStreamConnectionEstablished;
        public Network.OnNetworkNotify OnAudioStreamConnectionDisconnected;
        public Network.OnNetworkNotify OnAudioStreamConnectionControlPacket;
        public Network.OnNetworkNotify OnVideoStreamConnectionEstablished;
        public Network.OnNetworkNotify OnVideoStreamConnectionDisconnected;
        public Network.OnNetworkNotify OnVideoStreamConnectionControlPacket;
        
        public ContactsWindow()
        {
            InitializeComponent();

            // Must start as a string because listContacts_ContextMenuOpening calls Tag.ToString().
            // A right-click sets it to "UnderItem", and it is reset to empty after each menu
            // opening.
            listContacts.Tag = "";

            // Setup COntacts ListView
            CollectionViewSource viewSource = new CollectionViewSource();
            // The CollectionViewSource wraps varContacts, so grouping and sorting apply to what is
            // displayed while the collection itself keeps its insertion order.
            viewSource.Source = varContacts;

            // Grouping
            PropertyGroupDescription categoryGroupDescription = new PropertyGroupDescription("Category");
            // Contacts are grouped under the value of their Category property.
            viewSource.GroupDescriptions.Add(categoryGroupDescription);

            // Sorting
            viewSource.SortDescriptions.Add(new System.ComponentModel.SortDescription("Status", System.ComponentModel.ListSortDirection.Descending));
            // Within a group, items sort by Status from the highest value to the lowest, and ties
            // sort by Name alphabetically. For example, two contacts with the same Status named
            // "Bob" and "Al" show as Al, then Bob.
            viewSource.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));

            // Bind
            Binding binding = new Binding();
            binding.Source = viewSource.View;
            // The ListView binds to the view, not to varContacts directly, which is what makes the
            // grouping and sort descriptions take effect.
            listContacts.SetBinding(ListView.ItemsSourceProperty, binding);

            // Notices
            varNotices = new Notices();
            // Any change to the notice queue refreshes the notices menu item and may pop up the
            // notice window.
            varNotices.CurrentChanged += new EventHandler(OnCurrentNoticeChanged); 


            // setup tray icon
            varNotifyIcon = new FForm();
            // The not-logged-in icon stays until AdjustGUI(true) switches it, and AdjustGUI(false)
            // switches it back.
            varNotifyIcon.Icon = Client.Properties.Resources.tryico_notlogin;
            // The icon stays visible for the window's lifetime; Window_Closed hides it just before
            // shutdown.
            varNotifyIcon.Visible = true;
            varNotifyIcon.MouseDoubleClick += new FElements.MouseEventHandler(NotifyIcon_MouseDoubleClick);
            varNotifyIcon.MouseUp += new FElements.MouseEventHandler(NotifyIcon_MouseUp);
            varNotifyIcon.Text = "Not Logged In";

            // setup tray menu holder
            varTrayMenuHolder = this.Resources["TrayMenuHolder"] as Window;

            // setup ping timer
            varPingTimer = new DispatcherTimer();
            // A TimeSpan of (0, 0, 30) means 0 hours, 0 minutes and 30 seconds between pings.
            varPingTimer.Interval = new TimeSpan(0, 0, 30);
            varPingTimer.Tick += new EventHandler(varPingTimer_Tick);

            // Network Callbacks
            #region INIT CALLBACKS
            OnDisconnected              += new Network.OnNetworkNotify(Disconnected);
            OnLogoutOK                  += new Network.OnNetworkNotify(LogoutOK);
            OnContactList               += new Network.OnNetworkNotify(ContactList);
            OnContactStatusChanged      += new Network.OnNetworkNotify(ContactStatusChanged);
            OnSearchContactResults      += new Network.OnNetworkNotify(SearchContactResults);
            OnHandleAddToContacts       += new Network.OnNetworkNotify(HandleAddToContacts);
            OnAddToContactsResult       += new Network.OnNetworkNotify(AddToContactsResult);
            OnContactRemoved            += new Network.OnNetworkNotify(ContactRemoved);
            OnContactAdded              += new Network.OnNetworkNotify(ContactAdded);
            OnChatInvited               += new Network.OnNetworkNotify(ChatInvited);
            OnChatAccepted              += new Network.OnNetworkNotify(ChatAccepted);
            OnChatDeclined              += new Network.OnNetworkNotify(ChatDeclined);
            OnChatList                  += new Network.OnNetworkNotify(ChatList);
            OnChatNewUser               += new Network.OnNetworkNotify(ChatNewUser);
            OnChatUserLeave             += new Network.OnNetworkNotify(ChatUserLeave);
            OnChatMessage               += new Network.OnNetworkNotify(ChatMessage);
            OnActionResult              += new Network.OnNetworkNotify(ActionResult);
            OnChatStreamAdded           += new Network.OnNetworkNotify(ChatStreamAdded);
            OnChatStreamAddInfo         += new Network.OnNetworkNotify(ChatStreamAddInfo);
            OnChatStreamRemoved         += new Network.OnNetworkNotify(ChatStreamRemoved);
            OnChatStreamsList           += new Network.OnNetworkNotify(ChatStreamsList);
            OnInstantMessage            += new Network.OnNetworkNotify(InstantMessage);
            OnVideoStreamConnectionEstablished += new Network.OnNetworkNotify(VideoStreamConnectionEstablished);
            OnVideoStreamConnectionDisconnected += new Network.OnNetworkNotify(VideoStreamConnectionDisconnected);
            OnVideoStreamConnectionControlPacket += new Network.OnNetworkNotify(VideoStreamConnectionControlPacket);
            OnAudioStreamConnectionEstablished += new Network.OnNetworkNotify(AudioStreamConnectionEstablished);
            OnAudioStreamConnectionDisconnected += new Network.OnNetworkNotify(AudioStreamConnectionDisconnected);
            OnAudioStreamConnectionControlPacket += new Network.OnNetworkNotify(AudioStreamConnectionControlPacket);
            #endregion
            
        }

        #region Network Callbacks
        /// <summary>
        /// Handles a broken connection. It shows the reason, resets the UI to the logged-out state
        /// and then closes the network. If the cast yields null, the exception from e.Message is
        /// caught and logged, and the later steps are skipped.
        /// </summary>
        private void Disconnected(object param)
        {
            try
            {
                OnDisconnectArg e = param as OnDisconnectArg;
                App.ShowMessage(this, "Connection broken. " + e.Message);
                AdjustGUI(false);
                NetworkManager.Close();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Reached after a requested logout. It performs the same reset as Disconnected but shows
        /// no message.
        /// </summary>
        private void LogoutOK(object param)
        {
            try
            {
                AdjustGUI(false);
                NetworkManager.Close();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Replaces the whole contact list with the server's list. Each value array holds the
        /// status code at index 0 and the name at index 1. For example, keys 5 → [Online, "Ann"]
        /// and 7 → [Offline, "Me"] with current user 7 leave only Ann in the list.
        /// </summary>
        private void ContactList(object param)
        {
            try
            {
                ContactListResponse response = param as ContactListResponse;

                // Clearing first means a repeated list response rebuilds the collection instead of
                // duplicating entries.
                varContacts.Clear();

                foreach (uint key in response.Contacts.Keys)
                {
                    object[] obj = response.Contacts[key];
                    // The signed-in user's own entry is left out of the visible contacts.
                    if (key != NetworkManager.CurrentUser.ID)
                        varContacts.Add(new Contact(obj[1].ToString(), (StatusCodes)obj[0], key));
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Applies a server update of one user's name and status. An update for an ID that is not
        /// in the contacts is ignored, so every later step assumes a known contact.
        /// </summary>
        private void ContactStatusChanged(object param)
        {
            try
            {
                ContactStatusChangedResponse response = param as ContactStatusChangedResponse;
                Contact contact = null;
                contact = varContacts.FirstOrDefault<Contact>(x => x.UserID == response.UserID);

                // User not in my contact list?
                if (contact == null)
                    return;

                // The index is taken before any change. It is used at the end to reassign the item
                // in place.
                int index = varContacts.IndexOf(contact);

                // Name has changed?
                if (contact.Name != response.Name)
                {
                    // A rename is pushed to the group chat, to the user's instant-message window
                    // if one is open, and, when the ID is the current user's, to NetworkManager
                    // and the title bar. That last branch runs only if a contact with the current
                    // user's ID is in the collection.
                    contact.Name = response.Name;

                    if (varChatWindow != null && !varChatWindow.IsClosed)
                        varChatWindow.UserRenamed(response.UserID, response.Name);

                    InstantMessageWindow imw = null;
                    if (varInstantChats.Keys.Contains(contact.UserID))
                        imw = varInstantChats[contact.UserID];

                    if (imw != null && !imw.IsClosed)
                        imw.UserRenamed(contact.Name);

                    if (response.UserID == NetworkManager.CurrentUser.ID)
                    {
                        NetworkManager.CurrentUserRename(response.Name);
                        this.Title = "Norlarix: " + response.Name;
                    }
                }

                // Status has changed?
                if (contact.StatusCode != response.StatusCode)
                {
                    if (response.StatusCode == StatusCodes.Online)
                    {
                        AudioStreamsManager.PlaySoundIfEnabled(AlertCodes.Online);
                        ClientSettings.Alerts.AddNoticeIfEnabled(varNotices, AlertCodes.Online, contact.Name);
                    }
                    else if (response.StatusCode == StatusCodes.Offline)
                    {
                        AudioStreamsManager.PlaySoundIfEnabled(AlertCodes.Offline);
                        ClientSettings.Alerts.AddNoticeIfEnabled(varNotices, AlertCodes.Offline, contact.Name);
                    }
                }

                contact.StatusCode = response.StatusCode;
                // Reassigning the same item raises a Replace notification on the
                // ObservableCollection, which lets the sorted and grouped view reposition the
                // changed contact.
                varContacts[index] = contact;
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        private void SearchContactResults(object param)
        {
            try
            {
                // The search page exists only after the tab's Frame has navigated to it. If it has
                // not loaded yet, the results are dropped.
                if ((tabItemSearch.Content as Frame).Content != null)
                {
                    SearchContactResultsResponse response = param as SearchContactResultsResponse;
                    (((tabItemSearch.Content as Frame).Content) as SearchContactPage).ShowResults(response.Contacts);
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        private void HandleAddToContacts(object param)
        {
            try
            {
                // Turns an incoming add-me request into a notice. When the user answers it,
                // AddToContactsRequestResolved sends the decision to the server.
                HandleAddToContactsResponse response = param as HandleAddToContactsResponse;
                varNotices.Add(new Notice(response.UserID, response.UserName + ": " + response.Message, NoticeTypes.AddToContactsRequest, AddToContactsRequestResolved, true));
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void AddToContactsResult(object param)
        {
            try
            {
                // Reports the other user's answer to a request this user sent. The accepted and
                // denied notices differ only in text and in their final constructor argument.
                AddToContactsResultResponse response = param as AddToContactsResultResponse;

                if (response.Accepted)
                {
                    varNotices.Add(new Notice(response.UserID, "User has allowed you to add him to your contact list.", NoticeTypes.Message, null, false));
                }
                else
                {
                    varNotices.Add(new Notice(response.UserID, "User has denied you to add him to your contact list.", NoticeTypes.Message, null, true));
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Drops the contact from the list and also removes every notice from that user, so an
        /// unanswered request from them cannot be acted on afterwards. Unknown IDs are ignored.
        /// </summary>
        void ContactRemoved(object param)
        {
            try
            {
                ContactRemovedResponse response = param as ContactRemovedResponse;

                Contact contact = null;
                contact = varContacts.FirstOrDefault<Contact>(x => x.UserID == response.UserID);

                if (contact != null)
                {
                    varContacts.Remove(contact);
                    varNotices.RemoveAllFromUser(contact.UserID);
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ContactAdded(object param)
        {
            try
            {
                ContactAddedResponse response = param as ContactAddedResponse;
                // Appends without checking whether an entry with the same UserID already exists.
                varContacts.Add(new Contact(response.UserName, response.StatusCode, response.UserID));
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Only invitations from users in the contact list become notices; any other invitation is
        /// logged and ignored. Answering the notice goes through InviteToChatRequestResolved.
        /// </summary>
        void ChatInvited(object param)
        {
            try
            {
                ChatInvitedResponse response = param as ChatInvitedResponse;

                Contact invitor = null;
                invitor = varContacts.FirstOrDefault<Contact>(contact => contact.UserID == response.UserID);

                if (invitor == null)
                {
                    SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "No Contact matched response.UserID"); 
                    return;
                }

                varNotices.Add(new Notice(response.UserID, "User " + invitor.Name + " has invited you to chat.", NoticeTypes.InviteRequest, InviteToChatRequestResolved, true));
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatAccepted(object param)
        {
        }

        void ChatDeclined(object param)
        {
            try
            {
                // Like ChatInvited, this only reports a decline from a known contact, using the
                // locally shown name.
                ChatInviteDeclinedResponse response = param as ChatInviteDeclinedResponse;

                Contact invitor = null;
                invitor = varContacts.FirstOrDefault<Contact>(contact => contact.UserID == response.UserID);

                if (invitor == null)
                {
                    SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "No Contact matched response.UserID");
                    return;
                }

                varNotices.Add(new Notice(response.UserID, "User " + invitor.Name + " has declined your chat invitation.", NoticeTypes.Message, null, true));
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Builds the participant list for the chat window, preferring the local contact name over
        /// the name the server sent. For example, server users {3: "guest3", 9: "Zed"} with contact
        /// 3 shown as "Ann" become {3: "Ann", 9: "Zed"}.
        /// </summary>
        void ChatList(object param)
        {
            try
            {
                ChatListResponse response = param as ChatListResponse;
                Dictionary<uint, string> users = response.Users;

                Dictionary<uint, string> resolvedUsers = new Dictionary<uint, string>();

                foreach (uint userid in users.Keys)
                {
                    Contact contact = null;
                    contact = varContacts.FirstOrDefault<Contact>(x => x.UserID == userid);

                    if (contact != null)
                        resolvedUsers.Add(userid, contact.Name);
                    else
                        resolvedUsers.Add(userid, users[userid]);
                }

                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.UpdateUsers(response.ChatID, resolvedUsers);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatNewUser(object param)
        {
            try
            {
                ChatNewUserResponse response = param as ChatNewUserResponse;

                string name = string.Empty;

                Contact contact = null;
                contact = varContacts.FirstOrDefault<Contact>(x => x.UserID == response.UserID);

                // Uses the same naming rule as ChatList: the local contact name if the user is a
                // contact, otherwise the name the server sent.
                name = contact == null ? response.UserName : contact.Name;

                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.NewUser(response.UserID, name);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatUserLeave(object param)
        {
            try
            {
                // A user leaving is forwarded only while the chat window is open.
                ChatUserLeaveResponse response = param as ChatUserLeaveResponse;

                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.UserLeave(response.UserID);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatMessage(object param)
        {
            try
            {
                ChatMessageResponse response = param as ChatMessageResponse;
                if (varChatWindow != null && !varChatWindow.IsClosed)
                {
                    string name;
                    // The chat window renders the message and returns a sender name through the
                    // out parameter. The sound plays for every message delivered while the chat is
                    // open, but an empty name suppresses the text notice.
                    varChatWindow.Message(response, out name);

                    AudioStreamsManager.PlaySoundIfEnabled(AlertCodes.Message);
                    if (name != "")
                        ClientSettings.Alerts.AddNoticeIfEnabled(varNotices, AlertCodes.Message, "[" + name + "] " + response.Message);
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ActionResult(object param)
        {
            try
            {
                // Handles server replies to chat actions. Creating or joining a chat opens a fresh
                // ChatWindow and then asks for the participant list, whose reply arrives through
                // ChatList.
                ActionResultResponse response = param as ActionResultResponse;

                if (response.Result == ActionResults.ChatCreated ||
                    response.Result == ActionResults.ChatAdded)
                {
                    varChatWindow = new ChatWindow(this);
                    varChatWindow.Title = "Chat [" + NetworkManager.CurrentUser.Name + "]";
                    varChatWindow.Show();

                    NetworkManager.GetChatList();
                }
                else if (response.Result == ActionResults.ChatDoesNotExists)
                {
                    // uint.MaxValue is passed as the user ID because this notice does not come
                    // from any contact.
                    varNotices.Add(new Notice(uint.MaxValue, "The chat you are trying to join has been closed.", NoticeTypes.Message, null, false));
                }
                else if (response.Result == ActionResults.ContactAlreadyInChat)
                {
                    varNotices.Add(new Notice(uint.MaxValue, "The contact you have invited is already in chat.", NoticeTypes.Message, null, true));
                }
                else if (response.Result == ActionResults.ChatExit)
                {
                    if (varChatWindow != null && !varChatWindow.IsClosed)
                    {
                        // Closing the chat window on exit has its own empty catch, so a failure
                        // here is swallowed without being logged.
                        try
                        {
                            varChatWindow.Close();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatStreamAdded(object param)
        {
            try
            {
                ChatStreamAddedResponse response = param as ChatStreamAddedResponse;
                // Stream details are packed into a ServerStreamInfo for the chat window; this is
                // ignored when no chat is open.
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.AddChatStream(new ServerStreamInfo(response.UserID, response.StreamType, response.Address, response.Port));
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatStreamAddInfo(object param)
        {
            try
            {
                ChatStreamAddInfoResponse response = param as ChatStreamAddInfoResponse;
                // Unlike the other stream handlers, this opens the outgoing stream connection
                // through NetworkManager whether or not the chat window is open.
                NetworkManager.OpenOutStreamConnection(response.StreamID, response.Address, response.Port, response.StreamType);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatStreamRemoved(object param)
        {
            try
            {
                ChatStreamRemovedResponse response = param as ChatStreamRemovedResponse;
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.RemoveChatStream(response.UserID, response.StreamType);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void ChatStreamsList(object param)
        {
            try
            {
                ChatStreamsListResponse response = param as ChatStreamsListResponse;
                // Replaces the chat window's audio and video stream information in a single call.
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.UpdateStreamsInfo(response.AudioStreams, response.VideoStreams);    
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }
        
        /// <summary>
        /// Delivers a one-to-one message. Messages from users who are not contacts are ignored. The
        /// sender's window is reused if it is still open, otherwise a new one is created, and it is
        /// shown, focused, given the message and followed by a sound and an optional notice.
        /// </summary>
        void InstantMessage(object param)
        {
            try
            {
                MessageReceivedResponse response = param as MessageReceivedResponse;

                Contact contact = null;
                contact = varContacts.FirstOrDefault<Contact>(x => x.UserID == response.UserID);

                if (contact == null)
                    return;
                
                InstantMessageWindow imw = null;
                if (varInstantChats.Keys.Contains(response.UserID))
                    imw = varInstantChats[response.UserID];

                // A WPF window cannot be shown again after it has been closed, so a closed entry
                // is removed and replaced with a new window.
                if (imw == null || imw.IsClosed)
                {
                    if (imw != null)
                        varInstantChats.Remove(response.UserID);

                    imw = new InstantMessageWindow(response.UserID, contact.Name);
                    varInstantChats.Add(response.UserID, imw);
                }

                // Show and Activate run on every message, so an already open window is brought to
                // the front each time.
                imw.Show();
                imw.Activate();

                imw.AddMessageFromFarPoint(response.Message, response.Date);
                AudioStreamsManager.PlaySoundIfEnabled(AlertCodes.InstantMessage);

                ClientSettings.Alerts.AddNoticeIfEnabled(varNotices, AlertCodes.InstantMessage, "[" + contact.Name + "] " + response.Message);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The audio and video connection handlers below only forward to the chat window when it
        /// exists and is open.
        /// </summary>
        void AudioStreamConnectionEstablished(object param)
        {
            try
            {
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.AudioStreamConnectionEstablished();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void AudioStreamConnectionDisconnected(object param)
        {
            try
            {
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.AudioStreamConnectionDisconnected();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        public void AudioStreamConnectionControlPacket(object param)
        {
            try
            {
                // The parameter is unboxed as a byte; a boxed value of any other type throws
                // InvalidCastException, which is logged.
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.AudioStreamConnectionControlPacket((byte)param);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void VideoStreamConnectionEstablished(object param)
        {
            try
            {
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.VideoStreamConnectionEstablished();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void VideoStreamConnectionDisconnected(object param)
        {
            try
            {
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.VideoStreamConnectionDisconnected();
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        void VideoStreamConnectionControlPacket(object param)
        {
            try
            {
                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.VideoStreamConnectionControlPacket((byte)param);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }
        #endregion

        /// <summary>
        /// Runs whenever the notice queue changes. It enables the notices menu only while notices
        /// exist and tags it "NotEmpty" or "Empty" for the XAML to use.
        /// </summary>
        private void OnCurrentNoticeChanged(object sender, EventArgs args)
        {
            menuItemNotices.IsEnabled = varNotices.Count > 0;
            menuItemNotices.Tag = varNotices.Count > 0 ? "NotEmpty" : "Empty";

            // An urgent notice opens the notice window at the screen corner unless one is already
            // open. When the main window is visible it is first brought forward; both branches
            // then show the notice window the same way.
            if (varNotices.HasUrgent)
            {
                if (varNoticeWindow == null || varNoticeWindow.IsClosed)
                {
                    if (this.IsVisible)
                    {
                        this.Show();
                        this.Activate();
                        this.ShowNoticesWindow(false);
                    }
                    else
                        this.ShowNoticesWindow(false);
                }
            }
        }

        #region Notices
        /// <summary>
        /// Callback given to add-to-contacts notices; action carries the user's accept or deny
        /// choice to the server. Failures are shown to the user rather than only logged.
        /// </summary>
        private void AddToContactsRequestResolved(uint userid, NoticeTypes type, bool action)
        {
            try
            {
                NetworkManager.HandleAddToContacts(userid, action);
            }
            catch (Exception ex)
            {
                App.ShowException(this, ex);
            }
        }

        private void InviteToChatRequestResolved(uint userid, NoticeTypes type, bool action)
        {
            try
            {
                // Sends the user's answer to a chat invitation. If the invitation is accepted, the
                // server's ActionResult reply opens the chat window.
                NetworkManager.ConsiderInvitation(userid, action);
            }
            catch (Exception ex)
            {
                App.ShowException(this, ex);
            }
        }
        #endregion

        /// <summary>
        /// Always creates a new notice window. With onbutton true, it appears under the notices
        /// menu item with its right edge near the item's right edge; otherwise it appears at the
        /// bottom-right of the primary screen's working area.
        /// </summary>
        private void ShowNoticesWindow(bool onbutton)
        {
            try
            {
                varNoticeWindow = new NoticeWindow(varNotices);

                if (onbutton) // show on button
                {
                    Point pt = menuItemNotices.TranslatePoint(new Point(menuItemNotices.ActualWidth, menuItemNotices.ActualHeight), this);
                    pt = this.PointToScreen(pt);
                    // For example, if the item's bottom-right corner maps to screen point (500,
                    // 60) and the window is 300 wide, the window gets Left = 500 - 300 + 18 = 218
                    // and Top = 60.
                    varNoticeWindow.Left = pt.X - varNoticeWindow.Width + 18;
                    varNoticeWindow.Top = pt.Y;
                    varNoticeWindow.Show();
                }
                else
                {
                    System.Drawing.Rectangle workingrect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    // For example, on a working area whose right edge is at 1920 and bottom at
                    // 1040, a window 300 wide gets Left = 1619 and Top = 840.
                    varNoticeWindow.Left = workingrect.Right - varNoticeWindow.Width - 1;
                    varNoticeWindow.Top = workingrect.Bottom - 200;
                    varNoticeWindow.Show();
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Restores the main window to normal and then shows the login window. The login window is
        /// created only once and reused on each later call.
        /// </summary>
        private void ShowLogin()
        {
            try
            {
                if (varLoginWindow == null)
                    varLoginWindow = new LoginWindow(this);

                Show();
                Activate();

                WindowState = WindowState.Normal;

                varLoginWindow.ShowEx();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Switches every UI element between the logged-in (true) and logged-out (false) states,
        /// and starts or stops the ping timer to match.
        /// </summary>
        private void AdjustGUI(bool login)
        {
            if (login)
            {
                tabControl.Visibility = Visibility.Visible;
                tabControl.SelectedIndex = 0;
                buttonLogin.Visibility = Visibility.Hidden;

                // The tray logout item is found by name inside the holder's context menu. Its Tag
                // is read back by menuItemLogout_Click to decide whether a click logs out or logs
                // in.
                MenuItem Item = LogicalTreeHelper.FindLogicalNode(varTrayMenuHolder.ContextMenu, "menuItemLogout") as MenuItem;
                Item.Header = "Logout";
                Item.Tag = "Logout";

                menuItemMainLogout.Header = "Logout";
                menuItemHistory.IsEnabled = true;

                // The tray tooltip shows the current user's name, which NetworkManager must
                // already hold when this runs.
                varNotifyIcon.Text = "Online [" + NetworkManager.CurrentUser.Name + "]";
                varNotifyIcon.Icon = Client.Properties.Resources.tryico;

                // Ping
                varPingTimer.Start();
            }
            else
            {
                // Pinging stops first, before the open windows and the cached state are torn down.
                varPingTimer.Stop();

                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.Close();
                // Each open instant-message window is closed before the dictionary is cleared, so
                // no window is left holding a reference.
                foreach (InstantMessageWindow imw in varInstantChats.Values)
                {
                    if (!imw.IsClosed)
                        imw.Close();
                }


                // The search page gets OnLogout only if the frame has already loaded it.
                if ((tabItemSearch.Content as Frame).Content != null)
                    ((tabItemSearch.Content as Frame).Content as SearchContactPage).OnLogout();

                varInstantChats.Clear();

                this.Title = "Norlarix: Not Logged In";
                varNotifyIcon.Text = "Not Logged In";
                varContacts.Clear();
                // Clearing notices also raises CurrentChanged; menuItemNotices is then set to
                // disabled directly.
                varNotices.Clear();
                menuItemNotices.IsEnabled = false;

                tabControl.Visibility = Visibility.Hidden;
                buttonLogin.Visibility = Visibility.Visible;

                MenuItem Item = LogicalTreeHelper.FindLogicalNode(varTrayMenuHolder.ContextMenu, "menuItemLogout") as MenuItem;
                Item.Header = "Login";
                Item.Tag = "Login";

                menuItemMainLogout.Header = "Login";
                menuItemHistory.IsEnabled = false;
                varNotifyIcon.Icon = Client.Properties.Resources.tryico_notlogin;
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
        }

        #region interface
        /// <summary>
        /// If the user is in the contact list
        /// </summary>
        /// <param name="id">UserID</param>
        /// <returns>True if user is in the list, false otherwise</returns>
        public bool IsUserInContactList(uint id)
        {
            Contact contact = null;
            // Performs a linear search through the contact collection by UserID.
            contact = varContacts.FirstOrDefault<Contact>(x => x.UserID == id);

            if (contact == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Open instant message window with user
        /// </summary>
        /// <param name="userid">User ID</param>
        public void StartPrivateChat(uint userid, string name)
        {
            try
            {
                // Works like InstantMessage, but the caller supplies the name, there is no check
                // that the user is a contact, and the window is shown without Activate.
                InstantMessageWindow imw = null;
                if (varInstantChats.Keys.Contains(userid))
                    imw = varInstantChats[userid];

                if (imw == null || imw.IsClosed)
                {
                    if (imw != null)
                        varInstantChats.Remove(userid);

                    imw = new InstantMessageWindow(userid, name);
                    varInstantChats.Add(userid, imw);
                }

                imw.Show();
            }
            catch (Exception ex)
            {
                Client.Tools.SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Runs after a successful login. Without a current user, it sets both flags so that
        /// Window_Closing lets the close through and Window_Closed shuts the application down.
        /// </summary>
        public void LoginOK()
        {
            try
            {
                UserInfo info = NetworkManager.CurrentUser;
                if (info == null)
                {
                    SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Current user == null!");
                    varShutdownApp = true;
                    varClosingAllowed = true;
                    this.Close();
                }
                else
                {
                    // Login settings are saved before the UI switches over. The contact list then
                    // arrives asynchronously through ContactList after GetContacts is called.
                    ClientSettings.OnLogin(info.Name);
                    ClientSettings.Save(SettingCategories.LoginSettings);

                    this.Title = "Norlarix: " + info.Name;
                    AdjustGUI(true);

                    NetworkManager.GetContacts();
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        public void ShowHistory()
        {
            try
            {
                // The history window is created on first use and reused afterwards; Window_Closing
                // releases it on a real exit.
                if (varHistoryWindow == null)
                    varHistoryWindow = new HistoryWindow();

                varHistoryWindow.Show();
                varHistoryWindow.Activate();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }
        #endregion


/////////////////////////////////////////////////////////////////////////
//  W I N D O W   C A L L B A C K S  ////////////////////////////////////
/////////////////////////////////////////////////////////////////////////

        #region window callback handlers
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every launch starts in the logged-out layout; only AdjustGUI(true) reveals the
                // tab control.
                this.Title = "Norlarix: Not Logged In";

                tabControl.Visibility = Visibility.Hidden;
                buttonLogin.Visibility = Visibility.Visible;

                // With auto-login enabled, the login window opens immediately when the main window
                // loads.
                if (ClientSettings.Login.AutoLogin)
                {
                    ShowLogin();
                }
                // Create Audio Engine
                if (!AudioStreamsManager.Open(ClientSettings.Audio.OutDevice, ClientSettings.Audio.InDevice, this))
                {
                    SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Failed to create DirectSound.");
                }
            }
            catch (Exception ex)
            {
                App.ShowException(this, ex);
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Cancelling the close keeps the app alive in the tray. Only menuItemExit_Click
                // and a login with no current user set varClosingAllowed, so every other close
                // (title bar, Alt+F4) just hides the window.
                e.Cancel = !varClosingAllowed;

                if (!varClosingAllowed)
                {
                    // Hide is queued to run after this handler returns, because WPF does not allow
                    // a window's visibility to change while it is closing.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new HideDelegate(Hide));
                }
                else
                {
                    // On a real exit, the chat, login and history windows are closed and their
                    // references cleared.
                    if (varChatWindow != null && !varChatWindow.IsClosed)
                    {
                        varChatWindow.Close();
                        varChatWindow = null;
                    }
                    if(varLoginWindow != null)
                    {
                        varLoginWindow.CloseEx();
                        varLoginWindow = null;
                    }
                    if (varHistoryWindow != null)
                    {
                        varHistoryWindow.CloseEx();
                        varHistoryWindow = null;
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The tray icon is hidden before shutdown so that it does not remain in the
            // notification area after the process ends.
            if (varShutdownApp)
            {
                varNotifyIcon.Visible = false;
                Application.Current.Shutdown(0);
            }
        }

        private void TrayMenuHolder_Deactivated(object sender, EventArgs e)
        {
            // Closes the tray menu when the hidden holder window loses focus, for example after a
            // click elsewhere.
            varTrayMenuHolder.ContextMenu.IsOpen = false;
        }

        /// <summary>
        /// Decides whether the contact commands appear. They show only if a right-click landed on
        /// the list and an item is selected. Resetting Tag at the end means a menu opened without a
        /// fresh right-click hides them.
        /// </summary>
        private void listContacts_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // The click position relative to this window is saved in the Tag;
                // menuItemRename_Click later uses it to place the rename window.
                menuItemRename.Tag = Mouse.GetPosition(this);

                if (listContacts.Tag.ToString() == "UnderItem")
                {
                    if (listContacts.SelectedItem != null)
                    {
                        menuContacts.Visibility = Visibility.Visible;

                        Contact contact = listContacts.SelectedItem as Contact;
                        // Invite is enabled only for an online contact who is not already in the
                        // open group chat.
                        menuItemInvite.IsEnabled = contact.StatusCode == StatusCodes.Online;
                        if (varChatWindow != null && !varChatWindow.IsClosed)
                            menuItemInvite.IsEnabled &= !varChatWindow.IsUserInChat(contact.UserID);
                        menuItemSendMessage.IsEnabled = true;

                        menuItemSendMessage.Header = "Instant Message to " + contact.Name;
                        menuItemRename.Header = "Rename " + contact.Name;
                        menuItemInvite.Header = "Invite " + contact.Name;
                        menuItemDelete.Header = "Delete " + contact.Name;
                    }
                    else
                    {
                        menuContacts.Visibility = Visibility.Hidden;
                    }
                }
                else
                {
                    menuContacts.Visibility = Visibility.Hidden;
                }
                listContacts.Tag = "";
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void listContacts_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            // A preview right-click marks the list so that the context menu opening next knows it
            // came from the mouse.
            listContacts.Tag = "UnderItem";
        }

        private void menuItemInvite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listContacts.SelectedItem == null)
                    return;

                Contact contact = listContacts.SelectedItem as Contact;
                NetworkManager.InviteUser(contact.UserID);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void menuItemRename_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listContacts.SelectedItem == null)
                    return;

                Contact contact = listContacts.SelectedItem as Contact;

                RenameWindow renwin = new RenameWindow(contact.UserID, contact.Name);

                // The point saved when the menu opened is converted to screen coordinates, so the
                // rename window appears where the right-click happened.
                Point pt = (Point)menuItemRename.Tag;
                pt = this.PointToScreen(pt);
                renwin.Left = pt.X;
                renwin.Top = pt.Y;

                renwin.Show();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void menuItemDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listContacts.SelectedItem == null)
                    return;

                Contact contact = listContacts.SelectedItem as Contact;

                // The contact is removed only after the user confirms. The list updates when the
                // server's ContactRemoved reply arrives, not here.
                if (MessageWindow.Show("Do you really want to remove contact " + contact.Name + " from your contact list?", true, this))
                {
                    NetworkManager.RemoveFromContactList(contact.UserID);
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void menuItemSendMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listContacts.SelectedItem == null)
                    return;

                Contact contact = listContacts.SelectedItem as Contact;

                StartPrivateChat(contact.UserID, contact.Name);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Opens the settings dialog modally, then applies changes: message display in the chat and
        /// instant-message windows, and a reopen of the audio engine if a device changed.
        /// </summary>
        private void menuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                varSettingsWindow = new SettingsWindow();
                varSettingsWindow.Owner = this;
                varSettingsWindow.ShowDialog();

                if (varSettingsWindow.ShowTimeChanged && varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.ShowTimeChanged();

                if (varChatWindow != null && !varChatWindow.IsClosed)
                    varChatWindow.UpdateMessageBox();

                foreach (InstantMessageWindow imw in varInstantChats.Values)
                {
                    if (!imw.IsClosed)
                    {
                        imw.ShowTimeChanged();
                        imw.UpdateMessageBox();
                    }
                }

                if (varSettingsWindow.AudioDeviceChanged)
                {
                    // Audio is closed before it is reopened with the newly chosen devices; a
                    // failure to reopen is only logged.
                    AudioStreamsManager.Close();
                    if (!AudioStreamsManager.Open(ClientSettings.Audio.OutDevice, ClientSettings.Audio.InDevice, this))
                    {
                        SimpleLogger.WriteMessage(MethodBase.GetCurrentMethod(), "Failed to create DirectSound.");
                    }
                }
                varSettingsWindow = null;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void menuItemHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowHistory();
        }

        private void menuItemNotices_Click(object sender, RoutedEventArgs e)
        {
            ShowNoticesWindow(true);
        }

        private void buttonLogin_Click(object sender, RoutedEventArgs e)
        {
            ShowLogin();
        }

        /// <summary>
        /// Opens the same settings dialog, but nothing is pushed to open windows or to the audio
        /// engine afterwards.
        /// </summary>
        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                varSettingsWindow = new SettingsWindow();
                varSettingsWindow.Owner = this;
                varSettingsWindow.ShowDialog();
                
                varSettingsWindow = null;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void buttonHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowHistory();
        }

        private void NotifyIcon_MouseDoubleClick(object sender, FElements.MouseEventArgs args)
        {
            if (args.Button == FElements.MouseButtons.Left)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
        }

        private void NotifyIcon_MouseUp(object sender, FElements.MouseEventArgs args)
        {
            // A right-click opens the tray menu at the mouse. The holder window is shown and
            // activated first so that its Deactivated event can later close the menu.
            if (args.Button == FElements.MouseButtons.Right)
            {
                FDrawing.Point pt = FElements.Cursor.Position;

                varTrayMenuHolder.Show();
                varTrayMenuHolder.Activate();
                ContextMenuService.SetPlacement(varTrayMenuHolder.ContextMenu, System.Windows.Controls.Primitives.PlacementMode.MousePoint);
                varTrayMenuHolder.ContextMenu.IsOpen = true;
            }
            else if (args.Button == FElements.MouseButtons.Left)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
        }

        private void menuItemOpen_Click(object sender, RoutedEventArgs e)
        {
            Show();
            Activate();
        }

        private void menuItemExit_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close, so Window_Closing lets this close through instead of
            // hiding the window.
            varClosingAllowed = true;
            Close();
        }

        private void menuItemLogout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem Item = LogicalTreeHelper.FindLogicalNode(varTrayMenuHolder.ContextMenu, "menuItemLogout") as MenuItem;
                // The Tag that AdjustGUI set decides the action: "Logout" asks the server, whose
                // reply arrives in LogoutOK, and "Login" opens the login window.
                if (Item.Tag.ToString() == "Logout")
                    NetworkManager.Logout();
                else if (Item.Tag.ToString() == "Login")
                    ShowLogin();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void tabItemSearch_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // The page is not there until the frame has navigated to it; a later request sets it.
            if ((tabItemSearch.Content as Frame).Content != null)
                (((tabItemSearch.Content as Frame).Content) as SearchContactPage).ContactsWindowRef = this;
        }

        private void varPingTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Ping errors are logged and the timer keeps running; it stops only through
                // AdjustGUI(false).
                NetworkManager.Ping();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }
        #endregion
    }
}
