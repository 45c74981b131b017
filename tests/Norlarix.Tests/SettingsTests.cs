/*
 * A second, new StringCrypt decodes the name using only the info from GetInfo, so everything
 * needed to read it back travels in that info. LoginSettings is expected to expose the name as
 * plain text and keep the password as the MD5 of its UTF-16 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Client.Settings;
using Xunit;

namespace Norlarix.Tests
{
    /// <summary>
    /// The saved-credentials encoding: the user name encrypted with StringCrypt, the password as its hash.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void NameWrittenWithNewKeyReadsBack()
        {
            StringCrypt crypt = new StringCrypt();
            byte[] info = crypt.GetInfo();

            byte[] bytes = crypt.GetBytes(info, "alice");

            // The encoded bytes differ from the ASCII text, so the name is not stored readable.
            Assert.NotEqual(Encoding.ASCII.GetBytes("alice"), bytes);
            Assert.Equal("alice", new StringCrypt().GetString(info, bytes));
        }

        [Fact]
        public void LoginSettingsKeepUserNameAndPasswordHash()
        {
            LoginSettings login = new LoginSettings(true, true, false, null, "alice", "secret", null, true);

            Assert.Equal("alice", login.UserNameStr);
            // The hash is taken over Encoding.Unicode bytes, so the same password hashed as ASCII
            // would not match.
            Assert.Equal(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes("secret")), login.Password);
        }

        [Fact]
        public void TurningSavingOffClearsToNull()
        {
            LoginSettings login = new LoginSettings(true, true, false, null, "alice", "secret", null, true);

            // Turning each flag off must set its stored value to null.
            login.SaveUserName = false;
            login.SavePassword = false;

            Assert.Null(login.UserName);
            Assert.Null(login.Password);
        }
    }
}
