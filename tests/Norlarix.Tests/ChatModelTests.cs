/*
 * Checks the exact text ChatMessageEntry.GetMessage produces for one message, with a sender and
 * with an empty sender.
 */
using System;
using Client;
using Xunit;

namespace Norlarix.Tests
{
    /// <summary>
    /// The chat log line format.
    /// </summary>
    public class ChatModelTests
    {
        [Fact]
        public void LineHasTwentyFourHourTimeAndSender()
        {
            ChatMessageEntry entry = new ChatMessageEntry("hi", "bob", new DateTime(2020, 1, 2, 15, 4, 5));

            // Hour 15 stays 15, so the clock is 24-hour, and the line ends with CRLF.
            Assert.Equal("[15:04:05] [bob]: hi\r\n", entry.GetMessage(true));
        }

        [Fact]
        public void LineWithoutSenderHasNoNamePrefix()
        {
            ChatMessageEntry entry = new ChatMessageEntry("joined", "", new DateTime(2020, 1, 2, 15, 4, 5));

            // With an empty sender, only the text and CRLF remain.
            Assert.Equal("joined\r\n", entry.GetMessage(false));
        }
    }
}
