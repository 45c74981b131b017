/*
 * Declares notice kinds and the callback that reports a resolved notice's user, type and action.
 */
using System;
using System.Windows;

namespace Client
{
    delegate void HideDelegate();

    public delegate void NoticeResolved(UInt32 userid, NoticeTypes type, bool action);

    public enum NoticeTypes { InviteRequest, AddToContactsRequest, InviteDeclined, Message, AlertMessage }
}
