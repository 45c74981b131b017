/*
 * Acts as the single static hub between the client's windows and its network connections. Open
 * stores the login and contacts windows and builds one secured connection to the login server from
 * ClientSettings, mapping each response code to a handler. The public request methods wrap their
 * arguments in request objects and Send them; replies come back to the handlers, which parse the
 * packet bytes and post the parsed response to the matching window's Dispatcher. Separate Ogg
 * stream connections carry media: one outgoing connection per audio or video type, plus per-user
 * tables of incoming connections whose events go straight to a video window or audio player. The
 * expected order is Open, Connect, then Login; the current user is guarded by varLocker and each
 * incoming-stream table by a lock on itself.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Collections.Generic;
using Client.Audio;
using Client.History;
using Client.Tools;
using Client.Settings;
using Client.Network.Responses;
using Client.Network.Sessions;
using Client.Network.Requests;

namespace Client.Network
{
    /// <summary>
    /// All state is static, so the whole process shares one login connection, one current user and
    /// one set of stream tables.
    /// </summary>
    internal static class NetworkManager
    {
        /// <summary>
        /// Builds a fresh login-server connection and wires it up. The connection's own lifecycle
        /// events go to the OnConnect, OnDisconnect and OnEstablish handlers, and each response
        /// code gets its own packet handler. Connecting does not happen here; Connect starts it
        /// later, after all handlers are attached.
        /// </summary>
        private static void InitializeLoginServerConnection()
        {
            // An earlier connection is disconnected before the field is overwritten; without this
            // it would stay open with nothing left in this class able to close it.
            if (varLoginServerConnection != null)
            {
                varLoginServerConnection.Disconnect();
                varLoginServerConnection = null;
            }

            // The session type is passed as a Type, so the connection creates its encrypted
            // session itself. The address and port come from ClientSettings.Network at the moment
            // Open runs; later settings changes take effect only on the next Open.
            varLoginServerConnection = SecuredNetworkConnection.Create(ClientSettings.Network.IP, ClientSettings.Network.Port, typeof(TripleDESEncryptedSession));
            varLoginServerConnection.OnConnect += new SecuredNetworkConnection.OnConnectEventHandler(LoginServerConnection_OnConnect);
            varLoginServerConnection.OnDisconnect += new SecuredNetworkConnection.OnDisconnectEventHandler(LoginServerConnection_OnDisconnect);
            varLoginServerConnection.OnEstablish += new SecuredNetworkConnection.OnEstablishEventHandler(LoginServerConnection_OnEstablish);
            // Every handler registered here only parses the packet and posts the result to a
            // window dispatcher, so none of them touches window controls from the connection's
            // thread.
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.VersionOK, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnVersionOK));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.VersionWrong, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnVersionWrong));

            // The ping code gets a handler even though that handler does nothing.
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ServerPing, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnServerPing));

            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.LoginOK, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnLoginOK));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.LoginError, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnLoginError));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.LogoutOK, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnLogoutOK));

            // Contact-related codes are delivered to the contacts window, not the login window.
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ContactStatusChanged, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnContactStatusChanged));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ContactList, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnContactList));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.SearchContactResults, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnSearchContactResult));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.HandleAddToContacts, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnHandleAddToContacts));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.AddToContactsResult, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnAddToContactsResult));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ContactRemoved, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnContactRemoved));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ContactAdded, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnContactAdded));

            // Chat and chat-stream codes are also delivered to the contacts window. ActionResult
            // additionally tears down incoming streams when it reports a chat exit.
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatInvited, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatInvited));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatInviteAccepted, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatAccepted));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatInviteDeclined, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatDeclined));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatList, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatList));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatNewUser, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatNewUser));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatUserLeave, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatUserLeave));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatMessage, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatMessage));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ActionResult, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnActionResult));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatStreamAdded, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatStreamAdded));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatStreamAddInfo, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatStreamAddInfo));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatStreamRemoved, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatStreamRemoved));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.ChatStreamsList, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnChatStreamsList));

            // Direct (instant) messages use their own pair of codes, separate from the chat
            // message code above.
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.MessageType, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnMessageType));
            varLoginServerConnection.RegisterPacketHandler(ResponsePacketCodes.MessageReceived, new SecuredNetworkConnection.OnReceiveEventHandler(LoginServerConnection_OnMessageReceived));
        }

        /// <summary>
        /// Must run before Connect or any request method, because those dereference the login
        /// connection that this creates. The window references are stored first because every
        /// response handler reads them. Calling Open again disconnects and replaces the previous
        /// login connection.
        /// </summary>
        public static void Open(LoginWindow login, ContactsWindow contacts)
        {
            NetworkManager.varLoginWindowRef = login;
            NetworkManager.varContactsWindowRef = contacts;

            InitializeLoginServerConnection();
        }

        /// <summary>
        /// Disconnects and drops the login connection. After this, Connect and the request methods
        /// need another Open first, since they use the field directly.
        /// </summary>
        public static void Close()
        {
            if (varLoginServerConnection != null)
            {
                varLoginServerConnection.Disconnect();
                varLoginServerConnection = null;
            }
        }

        /// <summary>
        /// Starts connecting the connection made by Open. Progress comes back asynchronously
        /// through LoginServerConnection_OnConnect and LoginServerConnection_OnEstablish, which
        /// post to the login window.
        /// </summary>
        public static void Connect()
        {
            varLoginServerConnection.Connect();
        }

        /// <summary>
        /// The password bytes are sent exactly as given. The outcome arrives later as LoginOK,
        /// which also sets the current user, or as LoginError.
        /// </summary>
        public static void Login(String username, Byte[] password)
        {
            varLoginServerConnection.Send(new LoginRequest(username, password));
        }

        /// <summary>
        /// Sends the logout request and clears the current user at once, without waiting for the
        /// server's LogoutOK. From this point CurrentUser returns null, while the LogoutOK reply is
        /// still forwarded to the contacts window when it arrives.
        /// </summary>
        public static void Logout()
        {
            varLoginServerConnection.Send(new LogoutRequest());
            lock (varLocker)
            {
                varCurrentUser = null;
            }
        }

        /// <summary>
        /// Sends a ping request.
        /// </summary>
        public static void Ping()
        {
            varLoginServerConnection.Send(new PingRequest());
        }

        /// <summary>
        /// Returns a new UserInfo built from the stored ID and Name under varLocker, so callers
        /// never hold the stored instance itself. Later renames or a logout replace the stored
        /// object and leave earlier copies unchanged. Returns null before LoginOK and after Logout
        /// or a disconnect.
        /// </summary>
        public static UserInfo CurrentUser
        {
            get
            {
                lock (varLocker)
                {
                    if (varCurrentUser == null)
                        return null;

                    return new UserInfo(varCurrentUser.ID, varCurrentUser.Name);
                }
            }
        }

        /// <summary>
        /// Changes only the locally held name; nothing is sent to the server. It reads the stored
        /// user's ID, so a user must be logged in when it is called.
        /// </summary>
        public static void CurrentUserRename(String newname)
        {
            UInt32 id;

            lock (varLocker)
            {
                id = varCurrentUser.ID;
                // Replaces the object instead of mutating it, matching the copy-on-read pattern of
                // CurrentUser. The ID is carried over unchanged.
                varCurrentUser = new UserInfo(id, newname);
            }
        }

        /// <summary>
        /// Requests the contact list; the answer is delivered through
        /// LoginServerConnection_OnContactList to ContactsWindow.OnContactList.
        /// </summary>
        public static void GetContacts()
        {
            varLoginServerConnection.Send(new ContactListRequest());
        }

        /// <summary>
        /// The search text is sent as given; results come back through
        /// LoginServerConnection_OnSearchContactResult.
        /// </summary>
        public static void SearchContact(String name)
        {
            varLoginServerConnection.Send(new SearchContactRequest(name));
        }

        /// <summary>
        /// Sends the user's accept-or-refuse decision for the id given. Such add requests are
        /// announced by the HandleAddToContacts response code.
        /// </summary>
        public static void HandleAddToContacts(UInt32 id, Boolean accept)
        {
            varLoginServerConnection.Send(new AddContactHandledRequest(id, accept));
        }

        /// <summary>
        /// Asks to add the user with this id, along with the message. The outcome returns through
        /// the AddToContactsResult code.
        /// </summary>
        public static void AddToContactList(UInt32 id, String message)
        {
            varLoginServerConnection.Send(new AddToContactListRequest(id, message));
        }

        /// <summary>
        /// Sends the removal request. The local list changes only when the ContactRemoved response
        /// reaches the contacts window.
        /// </summary>
        public static void RemoveFromContactList(UInt32 id)
        {
            varLoginServerConnection.Send(new RemoveContactRequest(id));
        }

        /// <summary>
        /// Renames the contact on the server side. Unlike CurrentUserRename, this goes over the
        /// network.
        /// </summary>
        public static void RenameContact(UInt32 id, String name)
        {
            varLoginServerConnection.Send(new RenameContactRequest(id, name));
        }

        /// <summary>
        /// Sends a chat invitation to the user with this id. The acceptance or refusal arrives as
        /// ChatInviteAccepted or ChatInviteDeclined.
        /// </summary>
        public static void InviteUser(UInt32 id)
        {
            varLoginServerConnection.Send(new ChatInviteRequest(id));
        }

        /// <summary>
        /// Two separate requests are sent, so the chat list and the stream list arrive as two
        /// independent responses (ChatList and ChatStreamsList), each posted to the contacts window
        /// on its own.
        /// </summary>
        public static void GetChatList()
        {
            varLoginServerConnection.Send(new ChatGetListRequest());
            varLoginServerConnection.Send(new ChatStreamGetListRequest());
        }

        /// <summary>
        /// Either a ChatAcceptRequest or a ChatDeclineRequest is sent for the invitation id; both
        /// cases send exactly one request.
        /// </summary>
        public static void ConsiderInvitation(UInt32 id, Boolean accept)
        {
            if (accept)
                varLoginServerConnection.Send(new ChatAcceptRequest(id));
            else
                varLoginServerConnection.Send(new ChatDeclineRequest(id));
        }

        /// <summary>
        /// Uses the same request type as SendPrivateTextMessage, with 0 in the place where the
        /// private variant puts the recipient id.
        /// </summary>
        public static void SendTextMessage(String message)
        {
            varLoginServerConnection.Send(new ChatMessageRequest(0, message));
        }

        public static void SendPrivateTextMessage(UInt32 id, String message)
        {
            varLoginServerConnection.Send(new ChatMessageRequest(id, message));
        }

        /// <summary>
        /// Uses MessageSendRequest rather than a chat request. Incoming messages of this kind
        /// arrive through the MessageReceived code.
        /// </summary>
        public static void SendInstantMessage(UInt32 id, String message)
        {
            varLoginServerConnection.Send(new MessageSendRequest(id, message));
        }

        /// <summary>
        /// Only sends the request; incoming media connections are closed later, in
        /// LoginServerConnection_OnActionResult, when the server answers with
        /// ActionResults.ChatExit.
        /// </summary>
        public static void SendChatExit()
        {
            varLoginServerConnection.Send(new ChatExitRequest());
        }

        /// <summary>
        /// Asks the server to add a stream of this type to the chat. Connection details follow
        /// through ChatStreamAdded and ChatStreamAddInfo.
        /// </summary>
        public static void AddChatStream(StreamTypes type)
        {
            varLoginServerConnection.Send(new ChatStreamAddRequest(type));
        }

        public static void RemoveChatStream(StreamTypes type)
        {
            varLoginServerConnection.Send(new ChatStreamRemoveRequest(type));
        }

        /// <summary>
        /// Keeps at most one outgoing connection per stream type. An existing one of the same type
        /// is disconnected and replaced. Its events go to this class's handlers, which forward them
        /// to the contacts window. A type other than Audio or Video does nothing.
        /// </summary>
        public static void OpenOutStreamConnection(UInt32 streamid, Byte[] ip, UInt16 port, StreamTypes type)
        {
            if (type == StreamTypes.Audio)
            {
                if (varAudioStreamConnection != null)
                    varAudioStreamConnection.Disconnect();
                // The stream id is handed to Create together with the address. Connecting starts
                // only after the three event handlers are attached, so events raised from Connect
                // onward reach them.
                varAudioStreamConnection = OggStreamNetworkConnection.Create(ip, port, streamid);
                varAudioStreamConnection.OnEstablish += new OggStreamNetworkConnection.OnEstablishEventHandler(AudioStreamConnection_OnEstablish);
                varAudioStreamConnection.OnDisconnect += new OggStreamNetworkConnection.OnDisconnectEventHandler(AudioStreamConnection_OnDisconnect);
                // The method-group form attaches the handler just as the explicit delegate
                // construction above does.
                varAudioStreamConnection.OnControlPacket += AudioStreamConnection_OnControlPacket;
                varAudioStreamConnection.Connect();
            }
            else if (type == StreamTypes.Video)
            {
                if (varVideoStreamConnection != null)
                    varVideoStreamConnection.Disconnect();
                varVideoStreamConnection = OggStreamNetworkConnection.Create(ip, port, streamid);
                varVideoStreamConnection.OnEstablish += new OggStreamNetworkConnection.OnEstablishEventHandler(VideoStreamConnection_OnEstablish);
                varVideoStreamConnection.OnDisconnect += new OggStreamNetworkConnection.OnDisconnectEventHandler(VideoStreamConnection_OnDisconnect);
                varVideoStreamConnection.OnControlPacket += VideoStreamConnection_OnControlPacket;
                varVideoStreamConnection.Connect();
            }
        }

        /// <summary>
        /// Needs a prior OpenOutStreamConnection of the same type, because it calls InitStream on
        /// that field. Any exception, including one from an absent connection, is logged rather
        /// than passed to the caller.
        /// </summary>
        public static void InitOutStreamConnection(ClientType client, UInt64 chatid, UInt32 userid, StreamTypes type)
        {
            try
            {
                if (type == StreamTypes.Audio)
                {
                    // InitStream takes userid before chatid, the reverse of this method's
                    // parameter order.
                    varAudioStreamConnection.InitStream(client, userid, chatid, type);
                }
                else if (type == StreamTypes.Video)
                {
                    varVideoStreamConnection.InitStream(client, userid, chatid, type);
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Sends the page bytes on the outgoing video connection. OpenOutStreamConnection for Video
        /// must have run first.
        /// </summary>
        public static void SendVideoStreamPage(Byte[] page)
        {
            varVideoStreamConnection.Send(page);
        }

        /// <summary>
        /// Same as the video variant, for the outgoing audio connection.
        /// </summary>
        public static void SendAudioStreamPage(Byte[] page)
        {
            varAudioStreamConnection.Send(page);
        }

        /// <summary>
        /// Disconnects the outgoing connection of this type only when it is in the Established
        /// state; in any other state it is left untouched. The field keeps its reference either
        /// way, and the next OpenOutStreamConnection disconnects and replaces it.
        /// </summary>
        public static void CloseOutStreamConnection(StreamTypes type)
        {
            if (type == StreamTypes.Audio)
            {
                if ((varAudioStreamConnection != null) && (varAudioStreamConnection.State == OggStreamNetworkConnectionStates.Established))
                    varAudioStreamConnection.Disconnect();
            }
            else if (type == StreamTypes.Video)
            {
                if ((varVideoStreamConnection != null) && (varVideoStreamConnection.State == OggStreamNetworkConnectionStates.Established))
                    varVideoStreamConnection.Disconnect();
            }
        }

        /// <summary>
        /// Opens an incoming video connection for one user and ties its events directly to the
        /// given window, not to this class. Any previous connection for the same user is closed
        /// first.
        /// </summary>
        public static void OpenInVideoStreamConnection(UInt32 userid, Byte[] ip, UInt16 port, VideoStreamWindow form)
        {
            // Closing first also removes the old table entry. Without this, Dictionary.Add below
            // would throw for a user id already present.
            CloseInVideoStreamConnection(userid);
            OggStreamNetworkConnection con = OggStreamNetworkConnection.Create(ip, port, userid);

            lock (varVideoStreamConnections)
            {
                // The entry layout is index 0 = connection, index 1 = window;
                // CloseInVideoStreamConnection relies on index 0.
                varVideoStreamConnections.Add(userid, new Object[]{ con, form });
            }

            con.OnEstablish += new OggStreamNetworkConnection.OnEstablishEventHandler(form.VideoStreamConnection_OnEstablish);
            con.OnDisconnect += new OggStreamNetworkConnection.OnDisconnectEventHandler(form.VideoStreamConnection_OnDisconnect);
            con.OnReceive += new OggStreamNetworkConnection.OnReceiveEventHandler(form.VideoStreamConnection_OnReceive);

            // The entry is in the table before connecting, so a close issued during connection
            // setup can find it.
            con.Connect();
        }

        /// <summary>
        /// Closes and forgets the incoming video connection of one user. An unknown id does
        /// nothing.
        /// </summary>
        public static void CloseInVideoStreamConnection(UInt32 userid)
        {
            OggStreamNetworkConnection con = null;
            Object[] c = null;
            lock (varVideoStreamConnections)
            {
                // TryGetValue leaves c null when the id is absent, which makes the block below a
                // no-op.
                varVideoStreamConnections.TryGetValue(userid, out c);
            }
            if (c != null)
            {
                con = c[0] as OggStreamNetworkConnection;
                // Disconnect runs outside the table lock, which is taken again only for the
                // removal. Other threads can therefore use the table while the disconnect is in
                // progress.
                con.Disconnect();

                lock (varVideoStreamConnections)
                {
                    varVideoStreamConnections.Remove(userid);
                }
            }
        }

        /// <summary>
        /// Works like OpenInVideoStreamConnection but feeds an audio player. Its entry has a third
        /// slot that recording fills in.
        /// </summary>
        public static void OpenInAudioStreamConnection(UInt32 userid, Byte[] ip, UInt16 port, InAudioStreamPlayer player)
        {
            CloseInAudioStreamConnection(userid);
            OggStreamNetworkConnection con = OggStreamNetworkConnection.Create(ip, port, userid);

            lock (varAudioStreamConnections)
            {
                // Layout: [0] connection, [1] player, [2] the MediaEntry being recorded, which
                // starts null and is set by StartRecordAudioStream.
                varAudioStreamConnections.Add(userid, new Object[]{ con, player, null });
            }

            con.OnEstablish += new OggStreamNetworkConnection.OnEstablishEventHandler(player.AudioStreamConnection_OnEstablish);
            con.OnDisconnect += new OggStreamNetworkConnection.OnDisconnectEventHandler(player.AudioStreamConnection_OnDisconnect);
            con.OnReceive += new OggStreamNetworkConnection.OnReceiveEventHandler(player.AudioStreamConnection_OnReceive);

            con.Connect();
        }

        /// <summary>
        /// Mirror of CloseInVideoStreamConnection for the audio table. An unknown id does nothing.
        /// </summary>
        public static void CloseInAudioStreamConnection(UInt32 userid)
        {
            OggStreamNetworkConnection con = null;
            Object[] c = null;
            lock (varAudioStreamConnections)
            {
                varAudioStreamConnections.TryGetValue(userid, out c);
            }
            if (c != null)
            {
                con = c[0] as OggStreamNetworkConnection;
                con.Disconnect();

                lock (varAudioStreamConnections)
                {
                    varAudioStreamConnections.Remove(userid);
                }
            }
        }

        /// <summary>
        /// Returns true only when the user has an incoming audio connection. In that case the entry
        /// is stored in slot 2 and the player is told to record into it. Returns false and does
        /// nothing when there is no such connection.
        /// </summary>
        public static Boolean StartRecordAudioStream(UInt32 userid, MediaEntry entry)
        {
            Object[] c = null;
            if (varAudioStreamConnections.TryGetValue(userid, out c))
            {
                c[2] = entry;
                InAudioStreamPlayer player = c[1] as InAudioStreamPlayer;
                player.StartRecord(entry);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tells the user's player to stop recording; an unknown id does nothing. Slot 2 keeps the
        /// last entry.
        /// </summary>
        public static void StopRecordAudioStream(UInt32 userid)
        {
            Object[] c = null;
            if (varAudioStreamConnections.TryGetValue(userid, out c))
            {
                InAudioStreamPlayer player = c[1] as InAudioStreamPlayer;
                player.StopRecord();
            }
        }

        /// <summary>
        /// Forwards the connect result to the login window's OnConnectEnd. Exceptions are logged
        /// along with the method's reflection info.
        /// </summary>
        private static void LoginServerConnection_OnConnect(SecuredNetworkConnection sender, OnConnectArg arg)
        {
            try
            {
                // BeginInvoke queues the call on the window's UI thread and returns at once, so
                // the window code runs later on its own thread, never on the network thread.
                if (varLoginWindowRef.Dispatcher.Thread != null)
                    varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnConnectEnd, arg);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// On loss of the login connection, clears the current user and then notifies both windows.
        /// </summary>
        private static void LoginServerConnection_OnDisconnect(SecuredNetworkConnection sender, OnDisconnectArg arg)
        {
            try
            {
                // The user is cleared before the windows are notified, so CurrentUser already
                // returns null when their handlers run.
                lock (varLocker)
                {
                    varCurrentUser = null;
                }
                // Each window gets its own empty catch, so a failure posting to the contacts
                // window still lets the login window be notified.
                try
                {
                    if (varContactsWindowRef.Dispatcher.Thread != null)
                        varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnDisconnected, arg);
                }
                catch { }
                try
                {
                    if (varLoginWindowRef.Dispatcher.Thread != null)
                        varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnDisconnected, arg);
                }
                catch { }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Tells the login window the connection is established. No data is passed, so the argument
        /// is null.
        /// </summary>
        private static void LoginServerConnection_OnEstablish(SecuredNetworkConnection sender)
        {
            try
            {
                try
                {
                    if (varLoginWindowRef.Dispatcher.Thread != null)
                        varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnEstablished, null);
                }
                catch { }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Parse failures from the response constructor reach the outer catch and are logged.
        /// Failures while posting to the window are swallowed by the inner empty catch.
        /// </summary>
        private static void LoginServerConnection_OnVersionOK(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                VersionOKResponse response = new VersionOKResponse(arg.Data);

                try
                {
                    if (varLoginWindowRef.Dispatcher.Thread != null)
                        varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnVersionOK, response);
                }
                catch { }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Same structure as the VersionOK handler, forwarding the parsed VersionWrongResponse.
        /// </summary>
        private static void LoginServerConnection_OnVersionWrong(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                VersionWrongResponse response = new VersionWrongResponse(arg.Data);

                try
                {
                    if (varLoginWindowRef.Dispatcher.Thread != null)
                        varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnVersionWrong, response);
                }
                catch { }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Records the logged-in user, then informs the login window.
        /// </summary>
        private static void LoginServerConnection_OnLoginOK(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                LoginOKResponse response = new LoginOKResponse(arg.Data);

                // The user is stored before the post, so by the time LoginWindow.OnLoginOK runs on
                // the UI thread, CurrentUser already returns this ID and name.
                lock (varLocker)
                {
                    varCurrentUser = new UserInfo(response.UserID, response.Name);
                }

                try
                {
                    if (varLoginWindowRef.Dispatcher.Thread != null)
                        varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnLoginOK, response);
                }
                catch { }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// With no inner try here, a failure while posting is logged by the outer catch instead of
        /// being swallowed.
        /// </summary>
        private static void LoginServerConnection_OnLoginError(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                LoginErrorResponse response = new LoginErrorResponse(arg.Data);

                if (varLoginWindowRef.Dispatcher.Thread != null)
                    varLoginWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varLoginWindowRef.OnLoginError, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The reply goes to the contacts window; the current user was already cleared by Logout
        /// when the request was sent.
        /// </summary>
        private static void LoginServerConnection_OnLogoutOK(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                LogoutOKResponse response = new LogoutOKResponse(arg.Data);

                try
                {
                    if (varContactsWindowRef.Dispatcher.Thread != null)
                        varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnLogoutOK, response);
                }
                catch { }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// This and the contact handlers below share one pattern: parse arg.Data into the code's
        /// response type and post it to the named ContactsWindow method. Any failure is logged.
        /// </summary>
        private static void LoginServerConnection_OnContactStatusChanged(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ContactStatusChangedResponse response = new ContactStatusChangedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnContactStatusChanged, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The full contact list requested by GetContacts.
        /// </summary>
        private static void LoginServerConnection_OnContactList(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ContactListResponse response = new ContactListResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnContactList, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Results of a SearchContact request.
        /// </summary>
        private static void LoginServerConnection_OnSearchContactResult(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                SearchContactResultsResponse response = new SearchContactResultsResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnSearchContactResults, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Announces an add request that the user answers through HandleAddToContacts.
        /// </summary>
        private static void LoginServerConnection_OnHandleAddToContacts(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                HandleAddToContactsResponse response = new HandleAddToContactsResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnHandleAddToContacts, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The outcome of AddToContactList.
        /// </summary>
        private static void LoginServerConnection_OnAddToContactsResult(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                AddToContactsResultResponse response = new AddToContactsResultResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnAddToContactsResult, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Server notice that a contact is gone; the contacts window updates its list from it.
        /// </summary>
        static void LoginServerConnection_OnContactRemoved(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ContactRemovedResponse response = new ContactRemovedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnContactRemoved, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Server notice that a contact was added.
        /// </summary>
        static void LoginServerConnection_OnContactAdded(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ContactAddedResponse response = new ContactAddedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnContactAdded, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// An incoming invitation, answered with ConsiderInvitation.
        /// </summary>
        static void LoginServerConnection_OnChatInvited(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatInvitedResponse response = new ChatInvitedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatInvited, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The invited user accepted an invitation sent by InviteUser.
        /// </summary>
        static void LoginServerConnection_OnChatAccepted(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatInviteAcceptedResponse response = new ChatInviteAcceptedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatAccepted, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The invited user declined.
        /// </summary>
        static void LoginServerConnection_OnChatDeclined(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatInviteDeclinedResponse response = new ChatInviteDeclinedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatDeclined, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Answer to the first request sent by GetChatList.
        /// </summary>
        static void LoginServerConnection_OnChatList(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatListResponse response = new ChatListResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatList, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Another user joined the chat.
        /// </summary>
        static void LoginServerConnection_OnChatNewUser(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatNewUserResponse response = new ChatNewUserResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatNewUser, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// A user left the chat.
        /// </summary>
        static void LoginServerConnection_OnChatUserLeave(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatUserLeaveResponse response = new ChatUserLeaveResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatUserLeave, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// A chat message, whether a public one or one sent to this user privately.
        /// </summary>
        static void LoginServerConnection_OnChatMessage(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatMessageResponse response = new ChatMessageResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatMessage, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Gives, under the table's lock, a key that the stream table still holds; false once it
        /// is empty.
        /// </summary>
        private static bool TryGetAnyKey(Dictionary<UInt32, Object[]> table, out UInt32 key)
        {
            // The table's own lock is held while reading a key, so the read does not overlap the
            // Add and Remove calls, which take the same lock.
            lock (table)
            {
                // Returning from inside foreach ends the enumeration before the lock is released,
                // so no enumerator outlives the lock.
                foreach (UInt32 k in table.Keys)
                {
                    key = k;
                    return true;
                }
            }
            // The out parameter has to be assigned on every path; callers read it only when the
            // result is true.
            key = 0;
            return false;
        }

        /// <summary>
        /// Forwards every action result to the contacts window. On a chat exit it also closes every
        /// incoming video and audio connection.
        /// </summary>
        static void LoginServerConnection_OnActionResult(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ActionResultResponse response = new ActionResultResponse(arg.Data);

                // The post is asynchronous, so the window's handler may run before or after the
                // stream teardown below.
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnActionResult, response);

                // Only ChatExit triggers teardown. Outgoing connections are not touched here;
                // CloseOutStreamConnection handles those.
                if (response.Result == ActionResults.ChatExit)
                {
                    // A key is taken afresh, under the table's lock, on every pass because
                    // CloseInVideoStreamConnection removes the entry, which would invalidate an
                    // enumerator held across the loop. The loop ends because each pass removes the
                    // key it just read.
                    UInt32 key;
                    while (TryGetAnyKey(varVideoStreamConnections, out key))
                    {
                        CloseInVideoStreamConnection(key);
                    }

                    // Audio entries are closed only after the video table is empty. Each loop
                    // works on its own table.
                    while (TryGetAnyKey(varAudioStreamConnections, out key))
                    {
                        CloseInAudioStreamConnection(key);
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void LoginServerConnection_OnChatStreamAdded(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatStreamAddedResponse response = new ChatStreamAddedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatStreamAdded, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The only handler that post-processes the response before posting it.
        /// </summary>
        private static void LoginServerConnection_OnChatStreamAddInfo(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatStreamAddInfoResponse response = new ChatStreamAddInfoResponse(arg.Data);
                // Decryption uses the login connection's session, so it depends on that connection
                // still existing when the packet is handled.
                response.Decrypt(varLoginServerConnection.Session);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatStreamAddInfo, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void LoginServerConnection_OnChatStreamRemoved(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatStreamRemovedResponse response = new ChatStreamRemovedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatStreamRemoved, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Answer to the second request sent by GetChatList.
        /// </summary>
        private static void LoginServerConnection_OnChatStreamsList(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                ChatStreamsListResponse response = new ChatStreamsListResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnChatStreamsList, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void LoginServerConnection_OnMessageType(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                MessageTypeResponse response = new MessageTypeResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    throw new Exception("Message type is not implemented.");
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// A direct message, forwarded to ContactsWindow.OnInstantMessage.
        /// </summary>
        private static void LoginServerConnection_OnMessageReceived(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            try
            {
                MessageReceivedResponse response = new MessageReceivedResponse(arg.Data);

                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnInstantMessage, response);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Having this handler registered means ping packets are received and dropped without any
        /// reply or UI update.
        /// </summary>
        private static void LoginServerConnection_OnServerPing(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            // Do nothing.
        }

        /// <summary>
        /// The outgoing audio handlers post to the contacts window. Sender and arg are wrapped in a
        /// one-element object array; the control packet is forwarded as is.
        /// </summary>
        private static void AudioStreamConnection_OnEstablish(OggStreamNetworkConnection sender)
        {
            try
            {
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnAudioStreamConnectionEstablished, new Object[] { sender });
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void AudioStreamConnection_OnDisconnect(OggStreamNetworkConnection sender, OnDisconnectArg arg)
        {
            try
            {
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnAudioStreamConnectionDisconnected, new Object[] { arg });
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void AudioStreamConnection_OnControlPacket(object param)
        {
            try
            {
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnAudioStreamConnectionControlPacket, param);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Video counterparts of the outgoing audio handlers, with the same wrapping.
        /// </summary>
        private static void VideoStreamConnection_OnEstablish(OggStreamNetworkConnection sender)
        {
            try
            {
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnVideoStreamConnectionEstablished, new Object[] { sender });
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void VideoStreamConnection_OnDisconnect(OggStreamNetworkConnection sender, OnDisconnectArg arg)
        {
            try
            {
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnVideoStreamConnectionDisconnected, new Object[] { arg });
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        private static void VideoStreamConnection_OnControlPacket(object param)
        {
            try
            {
                if (varContactsWindowRef.Dispatcher.Thread != null)
                    varContactsWindowRef.Dispatcher.BeginInvoke(DispatcherPriority.Normal, varContactsWindowRef.OnVideoStreamConnectionControlPacket, param);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// The logged-in user: set by LoginOK, cleared by Logout and by disconnect, and read or
        /// replaced only under varLocker.
        /// </summary>
        private static UserInfo varCurrentUser = null;
        /// <summary>
        /// Set by Open. The handlers dereference it, so they assume Open has run.
        /// </summary>
        private static LoginWindow varLoginWindowRef = null;
        private static ContactsWindow varContactsWindowRef = null;
        /// <summary>
        /// Created by InitializeLoginServerConnection and set to null by Close.
        /// </summary>
        private static SecuredNetworkConnection varLoginServerConnection = null;
        /// <summary>
        /// Outgoing stream connections, one per type, replaced by OpenOutStreamConnection.
        /// </summary>
        private static OggStreamNetworkConnection varVideoStreamConnection = null;
        private static OggStreamNetworkConnection varAudioStreamConnection = null;
        /// <summary>
        /// Incoming connections keyed by user id. Each table is locked on itself; entry layouts are
        /// given where the entries are added.
        /// </summary>
        private static Dictionary<UInt32, Object[]> varVideoStreamConnections = new Dictionary<UInt32, Object[]>();
        private static Dictionary<UInt32, Object[]> varAudioStreamConnections = new Dictionary<UInt32, Object[]>();

        /// <summary>
        /// Guards varCurrentUser only; the stream tables use their own locks.
        /// </summary>
        private static Object varLocker = new Object();
    }
}
