using System;

namespace Client
{
    /// <summary>
    /// Notices are for the user when he or she needs to know something.
    /// </summary>
    public class Notice
    {
        public Notice(uint userid, string message, NoticeTypes type, NoticeResolved resolved, bool urgent)
        {
            varUserID = userid;
            varMessage = message;
            varType = type;
            varNoticeResolved = resolved;
            varIsUrgent = urgent;
            // Default when the caller does not choose; the overload below sets it afterwards.
            varRemoveOnClose = false;
            // Local clock time at construction.
            varTime = DateTime.Now;
        }
        public Notice(uint userid, string message, NoticeTypes type, NoticeResolved resolved, bool urgent, bool removeonclose)
            : this(userid, message, type, resolved, urgent)
        {
            varRemoveOnClose = removeonclose;
        }

        /// <summary>
        /// Operands are cast to object for the null checks so this operator never calls itself.
        /// </summary>
        public static bool operator ==(Notice a, Notice b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Only user, text and kind count; resolution, urgency, close behaviour and time are
            // ignored, so a later notice about the same thing compares equal. Text is compared
            // ordinally and case-sensitively, and two null messages match.
            return ((a.UserID == b.UserID) && (a.Message == b.Message)
                && (a.NoticeType == b.NoticeType));
        }
        public static bool operator !=(Notice a, Notice b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a Notice becomes null here, and since this instance is not null
            // the result is then false.
            return this == (obj as Notice);
        }
        public override int GetHashCode()
        {
            // Built from the same fields that == compares, so equal notices hash alike.
            return varUserID.GetHashCode() ^ (varMessage == null ? 0 : varMessage.GetHashCode()) ^ varType.GetHashCode();
        }

        uint varUserID;
        /// <summary>
        /// The user to whom this notice is related to.
        /// </summary>
        public uint UserID { get { return varUserID; } }

        string varMessage;
        /// <summary>
        /// The message for this notice.
        /// </summary>
        public string Message { get { return varMessage; } }

        NoticeTypes varType;
        /// <summary>
        /// The type of notice.
        /// </summary>
        public NoticeTypes NoticeType { get { return varType; } }

        NoticeResolved varNoticeResolved;
        /// <summary>
        /// Indicates how much the issue this notice pertains to has been solved.
        /// </summary>
        public NoticeResolved Resolved { get { return varNoticeResolved; } }

        bool varIsUrgent;
        /// <summary>
        /// Whether this notice is urgent.
        /// </summary>
        public bool IsUrgent { get { return varIsUrgent; } }

        bool varRemoveOnClose;
        /// <summary>
        /// If this notice should be removed after the user closes it.
        /// </summary>
        public bool RemoveOnClose { get { return varRemoveOnClose; } }

        DateTime varTime;
        /// <summary>
        /// The time at which the notice was created.
        /// </summary>
        public DateTime Time { get { return varTime; } }
    }
}
