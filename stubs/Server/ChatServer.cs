// Stands in for the chat server that can't be had: its users, contacts, chats and streams, kept
// in memory, and its answer to each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Client.Network;

namespace NorlarixServer
{
    /// <summary>
    /// A chat: its id and its members.
    /// </summary>
    class Chat
    {
        private ulong varID;
        private List<uint> varMembers = new List<uint>();

        public Chat(ulong id)
        {
            varID = id;
        }

        public ulong ID
        {
            get { return varID; }
        }

        public List<uint> Members
        {
            get { return varMembers; }
        }
    }

    /// <summary>
    /// All state sits behind one lock; every request is answered under it.
    /// </summary>
    class ChatServer
    {
        private object varLocker = new object();
        private string varVersion;
        private string varRelayAddress;
        private ushort varRelayPort;
        private Relay varRelay;

        private Dictionary<uint, string> varNames = new Dictionary<uint, string>();
        private Dictionary<uint, byte[]> varPasswords = new Dictionary<uint, byte[]>();       // MD5 of the UTF-16LE password
        private Dictionary<uint, ClientConnection> varOnline = new Dictionary<uint, ClientConnection>();
        private Dictionary<uint, Dictionary<uint, string>> varContacts = new Dictionary<uint, Dictionary<uint, string>>();      // user -> contact -> name the user gave it
        private Dictionary<uint, Dictionary<uint, string>> varAddRequests = new Dictionary<uint, Dictionary<uint, string>>();   // asked user -> asking user -> message
        private Dictionary<uint, List<byte[]>> varHeldMessages = new Dictionary<uint, List<byte[]>>();
        private Dictionary<uint, Chat> varChats = new Dictionary<uint, Chat>();                  // user -> the chat the user is in
        private Dictionary<uint, Dictionary<StreamTypes, uint>> varStreams = new Dictionary<uint, Dictionary<StreamTypes, uint>>();  // user -> type -> stream id
        private ulong varNextChatID = 1;
        private uint varNextStreamID = 1;

        /// <summary>
        /// The users file has one user a line: id,name,password. Blank lines and lines starting with # are skipped.
        /// </summary>
        public ChatServer(string usersfile, string version, string relayaddress, ushort relayport)
        {
            varVersion = version;
            varRelayAddress = relayaddress;
            varRelayPort = relayport;
            varRelay = new Relay(this);

            MD5 md5 = MD5.Create();
            foreach (string line in File.ReadAllLines(usersfile))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;

                string[] parts = line.Split(new char[] { ',' }, 3);
                uint id = uint.Parse(parts[0].Trim());
                varNames.Add(id, parts[1].Trim());
                varPasswords.Add(id, md5.ComputeHash(Encoding.Unicode.GetBytes(parts[2])));
                varContacts.Add(id, new Dictionary<uint, string>());
                varAddRequests.Add(id, new Dictionary<uint, string>());
                varHeldMessages.Add(id, new List<byte[]>());
                varStreams.Add(id, new Dictionary<StreamTypes, uint>());
            }
        }

        public void Handle(ClientConnection con, Packet packet)
        {
            lock (varLocker)
            {
                if (packet.Code == (byte)RequestPacketCodes.Login)
                {
                    if (con.UserID == uint.MaxValue) Login(con, packet);
                    return;
                }

                uint me = con.UserID;
                if (me == uint.MaxValue) return;

                switch ((RequestPacketCodes)packet.Code)
                {
                    case RequestPacketCodes.Logout:
                        con.Send(Packet.Make(ResponsePacketCodes.LogoutOK));
                        GoOffline(con);
                        break;
                    case RequestPacketCodes.ContactList:
                        ContactList(me);
                        break;
                    case RequestPacketCodes.SearchContact:
                        SearchContact(me, packet.ReadPascalString());
                        break;
                    case RequestPacketCodes.AddToContactList:
                        AddToContactList(me, packet.ReadInt(), packet.ReadPascalString());
                        break;
                    case RequestPacketCodes.AddContactHandled:
                        AddContactHandled(me, packet.ReadInt(), packet.ReadBytes(1)[0] == 1);
                        break;
                    case RequestPacketCodes.RemoveContact:
                        RemoveContact(me, packet.ReadInt());
                        break;
                    case RequestPacketCodes.RenameContact:
                        RenameContact(me, packet.ReadInt(), packet.ReadPascalString());
                        break;
                    case RequestPacketCodes.ChatInvite:
                        ChatInvite(me, packet.ReadInt());
                        break;
                    case RequestPacketCodes.ChatAccept:
                        ChatAccept(me, packet.ReadInt());
                        break;
                    case RequestPacketCodes.ChatDecline:
                        SendTo(packet.ReadInt(), Packet.Make(ResponsePacketCodes.ChatInviteDeclined, me));
                        break;
                    case RequestPacketCodes.ChatGetList:
                        ChatGetList(me);
                        break;
                    case RequestPacketCodes.ChatMessage:
                        ChatMessage(me, packet.ReadInt(), packet.ReadPascalString());
                        break;
                    case RequestPacketCodes.ChatExit:
                        LeaveChat(me, true);
                        break;
                    case RequestPacketCodes.ChatStreamAdd:
                        ChatStreamAdd(me, (StreamTypes)packet.ReadInt());
                        break;
                    case RequestPacketCodes.ChatStreamRemove:
                        ChatStreamRemove(me, (StreamTypes)packet.ReadInt());
                        break;
                    case RequestPacketCodes.ChatStreamsGetList:
                        ChatStreamsGetList(me);
                        break;
                    case RequestPacketCodes.MessageSend:
                        MessageSend(me, packet.ReadInt(), packet.ReadPascalString());
                        break;
                }
            }
        }

        /// <summary>
        /// The socket closed: the user, if any, goes offline and leaves its chat.
        /// </summary>
        public void Disconnected(ClientConnection con)
        {
            lock (varLocker)
            {
                GoOffline(con);
            }
        }

        /// <summary>
        /// For the relay: is this the stream id given to this user for this type?
        /// </summary>
        public bool IsStream(uint userid, StreamTypes type, uint streamid)
        {
            lock (varLocker)
            {
                uint id;
                return varStreams.ContainsKey(userid) && varStreams[userid].TryGetValue(type, out id) && id == streamid;
            }
        }

        private void Login(ClientConnection con, Packet packet)
        {
            string name = Encoding.Unicode.GetString(con.Session.Decrypt(packet.ReadBytes((int)packet.ReadNumber(2))));
            byte[] password = con.Session.Decrypt(packet.ReadBytes((int)packet.ReadNumber(2)));

            uint[] found = varNames.Keys.Where(x => string.Equals(varNames[x], name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (found.Length == 0 || !varPasswords[found[0]].SequenceEqual(password))
            {
                con.Send(Packet.Make(ResponsePacketCodes.LoginError, "Wrong user name or password."));
                return;
            }
            if (varOnline.ContainsKey(found[0]))
            {
                con.Send(Packet.Make(ResponsePacketCodes.LoginError, "This user is already logged in."));
                return;
            }

            uint id = found[0];
            con.UserID = id;
            varOnline.Add(id, con);
            con.Send(Packet.Make(ResponsePacketCodes.LoginOK, id, varNames[id]));
            TellWatchers(id, StatusCodes.Online);
        }

        private void GoOffline(ClientConnection con)
        {
            uint me = con.UserID;
            if (me == uint.MaxValue) return;

            con.UserID = uint.MaxValue;
            varOnline.Remove(me);
            LeaveChat(me, false);
            TellWatchers(me, StatusCodes.Offline);
        }

        /// <summary>
        /// Sends the new status to the online users who have this user as a contact.
        /// </summary>
        private void TellWatchers(uint userid, StatusCodes status)
        {
            foreach (uint owner in varContacts.Keys)
            {
                if (varContacts[owner].ContainsKey(userid))
                    SendTo(owner, Packet.Make(ResponsePacketCodes.ContactStatusChanged, userid, (uint)status, varContacts[owner][userid]));
            }
        }

        private StatusCodes Status(uint userid)
        {
            return varOnline.ContainsKey(userid) ? StatusCodes.Online : StatusCodes.Offline;
        }

        /// <summary>
        /// Does nothing when the user is offline.
        /// </summary>
        private void SendTo(uint userid, byte[] packet)
        {
            ClientConnection con;
            if (varOnline.TryGetValue(userid, out con))
                con.Send(packet);
        }

        /// <summary>
        /// After the list come the add requests still unanswered and the messages held while offline.
        /// </summary>
        private void ContactList(uint me)
        {
            List<object> fields = new List<object>();
            fields.Add((uint)varContacts[me].Count);
            foreach (KeyValuePair<uint, string> contact in varContacts[me])
            {
                fields.Add(contact.Key);
                fields.Add(contact.Value);
                fields.Add((uint)Status(contact.Key));
            }
            SendTo(me, Packet.Make(ResponsePacketCodes.ContactList, fields.ToArray()));

            foreach (KeyValuePair<uint, string> request in varAddRequests[me])
                SendTo(me, Packet.Make(ResponsePacketCodes.HandleAddToContacts, request.Key, varNames[request.Key], request.Value));

            foreach (byte[] message in varHeldMessages[me])
                SendTo(me, message);
            varHeldMessages[me].Clear();
        }

        /// <summary>
        /// Finds the users whose name holds the text. Of the four strings the client reads, only the
        /// first (the name) is known here.
        /// </summary>
        private void SearchContact(uint me, string text)
        {
            List<object> fields = new List<object>();
            List<uint> found = varNames.Keys.Where(id => varNames[id].IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            fields.Add((uint)found.Count);
            foreach (uint id in found)
            {
                fields.Add(id);
                fields.Add(varNames[id]);
                fields.Add("");
                fields.Add("");
                fields.Add("");
            }
            SendTo(me, Packet.Make(ResponsePacketCodes.SearchContactResults, fields.ToArray()));
        }

        /// <summary>
        /// The request waits until answered; an offline user gets it after its next contact list.
        /// </summary>
        private void AddToContactList(uint me, uint id, string message)
        {
            if (id == me || !varNames.ContainsKey(id) || varContacts[me].ContainsKey(id)) return;

            varAddRequests[id][me] = message;
            SendTo(id, Packet.Make(ResponsePacketCodes.HandleAddToContacts, me, varNames[me], message));
        }

        private void AddContactHandled(uint me, uint id, bool accept)
        {
            if (!varAddRequests[me].Remove(id)) return;

            SendTo(id, Packet.Make(ResponsePacketCodes.AddToContactsResult, me, new byte[] { (byte)(accept ? 1 : 0) }));
            if (!accept) return;

            varAddRequests[id].Remove(me);
            varContacts[id][me] = varNames[me];
            varContacts[me][id] = varNames[id];
            SendTo(id, Packet.Make(ResponsePacketCodes.ContactAdded, me, (uint)Status(me), varNames[me]));
            SendTo(me, Packet.Make(ResponsePacketCodes.ContactAdded, id, (uint)Status(id), varNames[id]));
        }

        private void RemoveContact(uint me, uint id)
        {
            if (!varContacts[me].Remove(id)) return;

            if (varContacts.ContainsKey(id)) varContacts[id].Remove(me);
            SendTo(me, Packet.Make(ResponsePacketCodes.ContactRemoved, id));
            SendTo(id, Packet.Make(ResponsePacketCodes.ContactRemoved, me));
        }

        /// <summary>
        /// The name is the asking user's own name for the contact; the client learns of it as a status change.
        /// </summary>
        private void RenameContact(uint me, uint id, string name)
        {
            if (!varContacts[me].ContainsKey(id)) return;

            varContacts[me][id] = name;
            SendTo(me, Packet.Make(ResponsePacketCodes.ContactStatusChanged, id, (uint)Status(id), name));
        }

        private void ChatInvite(uint me, uint id)
        {
            if (!varNames.ContainsKey(id) || id == me) return;

            if (varChats.ContainsKey(id))
            {
                SendTo(me, Packet.Make(ResponsePacketCodes.ActionResult, (uint)ActionResults.ContactAlreadyInChat, "The contact is already in a chat."));
                return;
            }

            if (!varChats.ContainsKey(me))
            {
                Chat chat = new Chat(varNextChatID++);
                chat.Members.Add(me);
                varChats.Add(me, chat);
                SendTo(me, Packet.Make(ResponsePacketCodes.ActionResult, (uint)ActionResults.ChatCreated, "Chat created."));
            }

            SendTo(id, Packet.Make(ResponsePacketCodes.ChatInvited, me));
        }

        /// <summary>
        /// A user is in one chat at most: one already in a chat can't join another, and the inviter is
        /// told so as when inviting a user who is in a chat.
        /// </summary>
        private void ChatAccept(uint me, uint inviter)
        {
            Chat chat;
            if (!varChats.TryGetValue(inviter, out chat))
            {
                SendTo(me, Packet.Make(ResponsePacketCodes.ActionResult, (uint)ActionResults.ChatDoesNotExists, "The chat does not exist."));
                return;
            }
            if (chat.Members.Contains(me)) return;

            if (varChats.ContainsKey(me))
            {
                SendTo(inviter, Packet.Make(ResponsePacketCodes.ActionResult, (uint)ActionResults.ContactAlreadyInChat, "The contact is already in a chat."));
                return;
            }

            SendTo(me, Packet.Make(ResponsePacketCodes.ActionResult, (uint)ActionResults.ChatAdded, "Chat joined."));
            foreach (uint member in chat.Members)
                SendTo(member, Packet.Make(ResponsePacketCodes.ChatNewUser, me, varNames[me]));

            chat.Members.Add(me);
            varChats.Add(me, chat);
        }

        private void ChatGetList(uint me)
        {
            Chat chat;
            if (!varChats.TryGetValue(me, out chat)) return;

            List<object> fields = new List<object>();
            fields.Add(chat.ID);
            fields.Add((uint)chat.Members.Count);
            foreach (uint member in chat.Members)
            {
                fields.Add(member);
                fields.Add(varNames[member]);
            }
            SendTo(me, Packet.Make(ResponsePacketCodes.ChatList, fields.ToArray()));
        }

        /// <summary>
        /// Id 0 sends to the whole chat; another id to that member. The sender gets its own message back.
        /// </summary>
        private void ChatMessage(uint me, uint to, string text)
        {
            Chat chat;
            if (!varChats.TryGetValue(me, out chat)) return;

            byte[] message = Packet.Make(ResponsePacketCodes.ChatMessage, me, text);
            foreach (uint member in chat.Members)
            {
                if (to == 0 || member == to || member == me)
                    SendTo(member, message);
            }
        }

        /// <summary>
        /// The others are told of the leaver's streams going and of the leaver going; the leaver, when told,
        /// gets ChatExit.
        /// </summary>
        private void LeaveChat(uint me, bool tell)
        {
            Chat chat;
            if (!varChats.TryGetValue(me, out chat)) return;

            chat.Members.Remove(me);
            varChats.Remove(me);

            foreach (StreamTypes type in varStreams[me].Keys.ToList())
                ChatStreamRemove(me, type, chat);
            foreach (uint member in chat.Members)
                SendTo(member, Packet.Make(ResponsePacketCodes.ChatUserLeave, me));

            if (tell)
                SendTo(me, Packet.Make(ResponsePacketCodes.ActionResult, (uint)ActionResults.ChatExit, "Chat left."));
        }

        private void ChatStreamAdd(uint me, StreamTypes type)
        {
            Chat chat;
            if (!varChats.TryGetValue(me, out chat) || (type != StreamTypes.Audio && type != StreamTypes.Video)) return;

            uint streamid = varNextStreamID++;
            varStreams[me][type] = streamid;

            byte[] ticket = varOnline[me].Session.Encrypt(Packet.BigEndian(streamid, 4));
            SendTo(me, Packet.Make(ResponsePacketCodes.ChatStreamAddInfo, (uint)type, (uint)ticket.Length, ticket, varRelayAddress, (uint)varRelayPort));

            foreach (uint member in chat.Members)
                SendTo(member, Packet.Make(ResponsePacketCodes.ChatStreamAdded, me, (uint)type, varRelayAddress, (uint)varRelayPort));
        }

        private void ChatStreamRemove(uint me, StreamTypes type)
        {
            Chat chat;
            if (varChats.TryGetValue(me, out chat))
                ChatStreamRemove(me, type, chat);
        }

        /// <summary>
        /// A stream that does not exist is passed over. The provider's relay connection is closed with it.
        /// </summary>
        private void ChatStreamRemove(uint me, StreamTypes type, Chat chat)
        {
            if (!varStreams[me].Remove(type)) return;

            varRelay.CloseProvider(me, type);
            foreach (uint member in chat.Members)
                SendTo(member, Packet.Make(ResponsePacketCodes.ChatStreamRemoved, me, (uint)type));
        }

        /// <summary>
        /// Both groups go out, video then audio, even when empty or when the user is in no chat.
        /// </summary>
        private void ChatStreamsGetList(uint me)
        {
            Chat chat;
            List<uint> members = varChats.TryGetValue(me, out chat) ? chat.Members : new List<uint>();

            List<object> fields = new List<object>();
            foreach (StreamTypes type in new StreamTypes[] { StreamTypes.Video, StreamTypes.Audio })
            {
                List<uint> providers = members.Where(member => varStreams[member].ContainsKey(type)).ToList();
                fields.Add((uint)type);
                fields.Add((uint)providers.Count);
                foreach (uint provider in providers)
                {
                    fields.Add(provider);
                    fields.Add(varRelayAddress);
                    fields.Add((uint)varRelayPort);
                }
            }
            SendTo(me, Packet.Make(ResponsePacketCodes.ChatStreamsList, fields.ToArray()));
        }

        /// <summary>
        /// A message to an offline user is held until its next contact list.
        /// </summary>
        private void MessageSend(uint me, uint to, string text)
        {
            if (!varNames.ContainsKey(to)) return;

            byte[] message = Packet.Make(ResponsePacketCodes.MessageReceived, me, (ulong)DateTime.UtcNow.ToBinary(), text);
            if (varOnline.ContainsKey(to))
                SendTo(to, message);
            else
                varHeldMessages[to].Add(message);
        }

        public string Version
        {
            get { return varVersion; }
        }

        public Relay Relay
        {
            get { return varRelay; }
        }
    }
}
