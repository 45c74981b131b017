/*
 * Treats Notices as a list with a cursor. Add appends and makes the first notice current. Next and
 * Prev move the cursor but stop at the ends. RemoveCurrent, RemoveAllFromUser, RemoveAllOnClose
 * and Clear must leave the cursor on a notice still in the list, or at Position -1 with a null
 * Current once it is empty. Each test builds its list with MakeList.
 */
using Client;
using Xunit;

namespace Norlarix.Tests
{
    /// <summary>
    /// The notice list's rules for its current notice.
    /// </summary>
    public class NoticesTests
    {
        /// <summary>
        /// Only the user id and text vary between notices made here; the other constructor
        /// arguments are the same for each.
        /// </summary>
        static Notice Make(uint userid, string message)
        {
            return new Notice(userid, message, NoticeTypes.Message, null, false);
        }

        /// <summary>
        /// Notices are added in argument order, so the first argument becomes Current.
        /// </summary>
        static Notices MakeList(params Notice[] notices)
        {
            Notices list = new Notices();
            foreach (Notice notice in notices) list.Add(notice);
            return list;
        }

        [Fact]
        public void FirstAddedBecomesCurrentAndEqualOneIsIgnored()
        {
            Notice first = Make(1, "a");
            // The third notice matches the first in user and text, so Add drops it and the count
            // stays 2.
            Notices list = MakeList(first, Make(2, "b"), Make(1, "a"));

            Assert.Equal(2, list.Count);
            Assert.Same(first, list.Current);
        }

        [Fact]
        public void NextAndPrevStopAtTheEnds()
        {
            Notice first = Make(1, "a");
            Notice second = Make(2, "b");
            Notices list = MakeList(first, second);

            // Two Next calls on a two-notice list leave the cursor on the last notice instead of
            // wrapping.
            list.Next();
            list.Next();
            Assert.Same(second, list.Current);
            list.Prev();
            list.Prev();
            Assert.Same(first, list.Current);
        }

        [Fact]
        public void RemoveCurrentMovesToThePreviousAndEmptiesToNull()
        {
            Notice first = Make(1, "a");
            Notices list = MakeList(first, Make(2, "b"));
            list.Next();

            // Removing the current second notice moves the cursor back to the first. Removing that
            // one empties the list, giving Position -1.
            list.RemoveCurrent();
            Assert.Same(first, list.Current);
            list.RemoveCurrent();
            Assert.Null(list.Current);
            Assert.Equal(-1, list.Position);
        }

        [Fact]
        public void RemoveAllFromUserKeepsCurrentInsideTheList()
        {
            Notice first = Make(1, "a");
            Notices list = MakeList(first, Make(2, "b"), Make(2, "c"));
            // The cursor is on index 2, user 2's "c". Removing both user-2 notices leaves only
            // first, which must become current.
            list.Next();
            list.Next();

            list.RemoveAllFromUser(2);

            Assert.Same(first, list.Current);
            list.RemoveAllFromUser(1);
            Assert.Null(list.Current);
        }

        [Fact]
        public void RemovingEarlierNoticesKeepsTheSameCurrent()
        {
            Notice second = Make(2, "b");
            Notices list = MakeList(Make(1, "a"), second, Make(2, "c"));
            // The cursor is on second at index 1. Removing user 1's notice at index 0 shifts
            // second to index 0, and Current must still be second.
            list.Next();
            list.RemoveAllFromUser(1);
            Assert.Same(second, list.Current);

            Notice kept = Make(4, "e");
            // Only this notice gets true as the sixth constructor argument. After
            // RemoveAllOnClose, the cursor must still be on kept.
            list = MakeList(new Notice(3, "d", NoticeTypes.Message, null, false, true), kept, Make(5, "f"));
            list.Next();
            list.RemoveAllOnClose();
            Assert.Same(kept, list.Current);
        }

        [Fact]
        public void ClearLeavesNoCurrent()
        {
            Notices list = MakeList(Make(1, "a"), Make(2, "b"));
            list.Next();

            list.Clear();

            Assert.Null(list.Current);
            Assert.Equal(-1, list.Position);
            // After Clear, Add on the empty list makes the new notice current again, as on a fresh
            // list.
            list.Add(Make(3, "c"));
            Assert.Equal(3u, list.Current.UserID);
        }
    }
}
