/*
 * Defines the codes that tag request and response packets, each stored in one byte, and lists the
 * states a secured network connection can be in. The two code enums are numbered apart from each
 * other, so a shared name does not mean a shared value.
 */
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Client.Network
{
    #region Enums

    /// <summary>
    /// Request codes run from 1 to 24 without gaps, and a response code can reuse a name with a
    /// different number: SymmetricKeySignature is 1 here but 2 in the response set.
    /// </summary>
    internal enum RequestPacketCodes : byte
    {
        //Security related=====
        SymmetricKeySignature = 1,
        OKSignature = 2,
        //Login information====
        Login = 3,
        //Logout information====
        Logout = 4,
        //Contacts Management====
        ContactList = 5,
        ChangeStatus = 6,
        SearchContact = 7,
        AddToContactList = 8,
        AddContactHandled = 9,
        RemoveContact = 10,
        RenameContact = 11,
        //Chats Management=====
        ChatInvite = 12,
        ChatAccept = 13,
        ChatDecline = 14,
        ChatGetList = 15,
        ChatMessage = 16,
        ChatStreamAdd = 17,
        ChatStreamRemove = 18,
        ChatStreamsGetList = 19,
        ChatExit = 20,
        //Instant messages======
        MessageType = 21,
        MessageSend = 22,

        Ping = 23,

        InitStream = 24,

        /// <summary>
        /// 0xFF, which is 255, sits well above the numbered range, so it cannot collide with a real
        /// code.
        /// </summary>
        Undefined = 0xFF
    }

    public enum ResponsePacketCodes : byte
    {
        //Security related=====
        PublicKey = 1,
        SymmetricKeySignature = 2,
        //Login information====
        LoginOK = 3,
        LoginError = 4,
        LogoutOK = 5,
        //Presence information==
        ContactStatusChanged = 6,
        ContactList = 7,
        //Contacts Management====
        SearchContactResults = 8,
        HandleAddToContacts = 9,
        AddToContactsResult = 10,
        ContactRemoved = 11,
        ContactAdded = 12,
        //Chats Management=====
        ChatInvited = 13,
        ChatInviteAccepted = 14,
        ChatInviteDeclined = 15,
        ChatList = 16,
        ChatNewUser = 17,
        ChatUserLeave = 18,
        ChatMessage = 19,
        ChatStreamAdded = 20,
        ChatStreamAddInfo = 21,
        ChatStreamRemoved = 22,
        ChatStreamsList = 23,
        //Instant messages=====
        MessageType = 24,
        MessageReceived = 25,

        ActionResult = 26,

        VersionOK = 27,
        VersionWrong = 28,

        ServerPing = 29,

        Undefined = 0xFF
    }

    enum SecuredNetworkConnectionStates
    {
        /// <summary>
        /// Only this member has an explicit value, and the rest count up from it in order, so
        /// Established is 4.
        /// </summary>
        Disconnected = 0,
        Connecting,
        RetrievingPublicKey,
        RetrievingSymetricKeySignature,
        Established,
    }

    #endregion Enums
}
