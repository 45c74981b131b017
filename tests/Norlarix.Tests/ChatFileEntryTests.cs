/*
 * Checks how ChatFileEntry turns a log file name into its list label. Private logs show the
 * contact name, and closed group logs show their date and time. Names matching neither pattern
 * must throw.
 */
using System;
using Client;
using Xunit;

namespace Norlarix.Tests
{
    public class ChatFileEntryTests
    {
        [Fact]
        public void PrivateLogIsListedWithContactName()
        {
            ChatFileEntry entry = new ChatFileEntry("private_bob.txt");

            Assert.Equal("Chat with bob", entry.ToString());
            Assert.Equal("private_bob.txt", entry.FileName);
        }

        [Fact]
        public void ClosedGroupChatLogIsListedWithItsDate()
        {
            ChatFileEntry entry = new ChatFileEntry("chat_05-02-2020 13-04-09.txt");

            // The time part "13-04-09" of the file name is shown with colons, as 13:04:09.
            Assert.Equal("Chat 05-02-2020 13:04:09", entry.ToString());
        }

        /// <summary>
        /// Each name breaks a pattern in its own way: the contact part holds a further underscore,
        /// the chat suffix is not a date, and the date is 31 February.
        /// </summary>
        [Theory]
        [InlineData("private_bob_smith.txt")]
        [InlineData("chat_notes.txt")]
        [InlineData("chat_31-02-2020 10-00-00.txt")]
        public void MalformedNameIsRefused(string filename)
        {
            // ThrowsAny passes for any exception type, so the tests do not tie the constructor to
            // one error class.
            Assert.ThrowsAny<Exception>(() => new ChatFileEntry(filename));
        }
    }
}
