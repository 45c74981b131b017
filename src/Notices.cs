using System;
using System.Linq;
using System.Collections.Generic;

namespace Client
{
    /// <summary>
    /// Ordered list of notices with a current position. varCurrentIndex is -1 while the list is
    /// empty and otherwise indexes the current notice.
    /// </summary>
    public class Notices
    {
        private List<Notice> varNotices = new List<Notice>();
        private int varCurrentIndex;
        private EventHandler varOnCurrentChanged;

        #region Constructor
        public Notices()
        {
            varCurrentIndex = -1;
        }
        #endregion

        #region Methods
        //Add notice to list
        public void Add(Notice notice)
        {
            // Equals decides what counts as a duplicate, and adding a duplicate raises no
            // CurrentChanged.
            foreach (Notice someNotice in varNotices)
            {
                if (someNotice.Equals(notice))
                {
                    return; //already exists
                }
            }

            // A new alert replaces any older one, so the list holds at most one alert.
            if (notice.NoticeType == NoticeTypes.AlertMessage) //only one alert at a time
            {
                varNotices.RemoveAll(x => x.NoticeType == NoticeTypes.AlertMessage);
            }

            varNotices.Add(notice);

            // The index is set only when the list was empty; later notices are appended behind the
            // current one.
            if (varNotices.Count == 1)
            {
                varCurrentIndex = 0;
            }

            if (varOnCurrentChanged != null)
            {
                varOnCurrentChanged(this, new EventArgs());
            }
        }

        //Remove current notice from list [from current client side]
        public void RemoveCurrent()
        {
            if (varCurrentIndex > -1)
            {
                varNotices.RemoveAt(varCurrentIndex);
                // Example with three notices and current 1: removing it gives index 0, the one
                // before. Removing index 0 keeps 0, the new first. Removing the last remaining
                // notice ends at -1.
                varCurrentIndex--; //index decrement on current notification delete (next one to become front)

                varCurrentIndex = (varCurrentIndex < 0) ? 0 : varCurrentIndex;
                varCurrentIndex = (varCurrentIndex < varNotices.Count) ? varCurrentIndex : (varCurrentIndex - 1);

                if (varOnCurrentChanged != null)
                {
                    varOnCurrentChanged(this, new EventArgs());
                }
            }
        }

        //Remove all remote client notices [disconnected by reason]
        public void RemoveAllFromUser(uint userid)
        {
            // Counts removed notices at or before the current one, and the index shifts back by
            // that many. Example: five notices with current 3, and removal at 1 and 3, gives 3 - 2
            // = 1, the notice formerly at 2.
            int removedUpToCurrent = varNotices.Take(varCurrentIndex + 1).Count(x => x.UserID == userid);
            if (varNotices.RemoveAll(x => x.UserID == userid) > 0)
            {
                //keep the same notice current; if it went, the one before it (as RemoveCurrent); -1 when empty
                varCurrentIndex = Math.Min(Math.Max(varCurrentIndex - removedUpToCurrent, 0), varNotices.Count - 1);
                if (varOnCurrentChanged != null)
                {
                    varOnCurrentChanged(this, new EventArgs());
                }
            }
        }

        //Remove all notices that are set up to destroy on close [RemoveOnClose == true]
        public void RemoveAllOnClose()
        {
            // Same index rule as RemoveAllFromUser.
            int removedUpToCurrent = varNotices.Take(varCurrentIndex + 1).Count(x => x.RemoveOnClose);
            if (varNotices.RemoveAll(x => x.RemoveOnClose) > 0)
            {
                varCurrentIndex = Math.Min(Math.Max(varCurrentIndex - removedUpToCurrent, 0), varNotices.Count - 1);
                if (varOnCurrentChanged != null)
                {
                    varOnCurrentChanged(this, new EventArgs());
                }
            }
        }

        //Go to next notice in the list
        public void Next()
        {
            if (CanMoveForward)
            {
                varCurrentIndex++;
                if (varOnCurrentChanged != null)
                {
                    varOnCurrentChanged(this, new EventArgs());
                }
            }
        }

        //Go to prev notice in the list
        public void Prev()
        {
            if (CanMoveBackward)
            {
                varCurrentIndex--;
                if (varOnCurrentChanged != null)
                {
                    varOnCurrentChanged(this, new EventArgs());
                }
            }
        }

        //move to first notification with urgent flag up - (direction: newest -> oldest)
        public void MoveToFirstUrgent()
        {
            // Picks the newest urgent notice by Time. CurrentChanged is raised only when the
            // position actually changes.
            Notice question = varNotices.OrderByDescending(x => x.Time).FirstOrDefault(x => x.IsUrgent);
            if (question != null)
            {
                int index = varNotices.IndexOf(question);
                if (varCurrentIndex != index)
                {
                    varCurrentIndex = index;
                    if (varOnCurrentChanged != null)
                    {
                        varOnCurrentChanged(this, new EventArgs());
                    }
                }
            }
        }

        //Clear list of notifications
        public void Clear()
        {
            // CurrentChanged is raised only if the list held anything.
            bool containsAnyElements = (varNotices.Count > 0);
            varNotices.Clear();
            varCurrentIndex = -1;
            if (varOnCurrentChanged != null)
            {
                if (containsAnyElements)
                {
                    varOnCurrentChanged(this, new EventArgs());
                }
            }
        }
        #endregion

        #region Properties
        //Current notice
        public Notice Current
        {
            get
            {
                if (varCurrentIndex >= 0)
                {
                    return varNotices[varCurrentIndex];
                }
                else
                {
                    return null;
                }
            }
        }

        //Current notice position
        public int Position
        {
            // One-based for display; -1 when empty.
            get
            {
                if (varCurrentIndex >= 0)
                {
                    return varCurrentIndex + 1;
                }
                else
                {
                    return -1;
                }
            }
        }

        //Number of notices in the list
        public int Count
        {
            get { return varNotices.Count; }
        }

        //true if can move forward through notice list
        public Boolean CanMoveForward
        {
            // False on an empty list, where the index is -1.
            get { return (varCurrentIndex < (varNotices.Count - 1) && varCurrentIndex > -1); }
        }

        //true if can move backward through notice list
        public Boolean CanMoveBackward
        {
            get { return (varCurrentIndex > 0); }
        }

        //true if any notice in the list is urgent
        public Boolean HasUrgent
        {
            get { return (varNotices.FirstOrDefault(x => x.IsUrgent) != null); }
        }
        #endregion

        #region Events
        public event EventHandler CurrentChanged
        {
            add
            {
                varOnCurrentChanged += value;
            }
            remove
            {
                varOnCurrentChanged -= value;
            }
        }                  
        #endregion
    }
}
