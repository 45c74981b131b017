/*
 * Holds saved login and audio device choices. LoginSettings keeps the user name encrypted by
 * StringCrypt together with the Info bytes, and keeps the password only as an MD5 hash of its
 * UTF-16 bytes. Turning off either save flag drops that stored value, and turning off both also
 * empties Info. AudioSettings is a read-only snapshot of input and output device ids, quality and
 * an auto flag.
 */
using System;
using System.Text;
using Client.Tools;
using System.Reflection;

namespace Client.Settings
{
    class LoginSettings
    {
        bool varSaveUserName;
        bool varSavePassword;
        bool varAutoLogin;

        byte[] varUserName;
        byte[] varPassword;
        byte[] varInfo;

        /// <summary>
        /// Stores already-stored bytes as they are. user and password are kept only when their save
        /// flag is set, while info is kept either way.
        /// </summary>
        public LoginSettings(bool saveuser, bool savepassword, bool autologin, byte[] info, byte[] user, byte[] password)
        {
            varSaveUserName = saveuser;
            varSavePassword = savepassword;
            varAutoLogin = autologin;
            varInfo = info;

            if (varSaveUserName) varUserName = user;
            else varUserName = null;
            if (varSavePassword) varPassword = password;
            else varPassword = null;
        }

        /// <summary>
        /// Takes plain-text input and encrypts the user name when it is saved. The password is
        /// hashed again only when pchanged is set; otherwise, if saving is on, the earlier stored
        /// hash prev is reused.
        /// </summary>
        public LoginSettings(bool saveuser, bool savepassword, bool autologin, byte[] info, string user, string password, byte[] prev, bool pchanged)
        {
            varSaveUserName = saveuser;
            varSavePassword = savepassword;
            varAutoLogin = autologin;
            varInfo = info;

            if (varSaveUserName) WriteUserName(user);
            else varUserName = null;
            if (varSavePassword && pchanged) WritePassword(password);
            else if (varSavePassword) varPassword = prev;
            else varPassword = null;
        }

        private void WriteUserName(string username)
        {
            try
            {
                StringCrypt cr = new StringCrypt();
                // Info is generated once and then reused, and UserNameStr needs these same Info
                // bytes to turn varUserName back into text.
                if (varInfo == null) varInfo = cr.GetInfo();
                varUserName = cr.GetBytes(varInfo, username);
            }
            catch (Exception ex)
            {
                // On failure, the error is logged and varUserName is left unset, which is null for
                // an instance under construction.
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void WritePassword(string password)
        {
            try
            {
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                // Encoding.Unicode is UTF-16 little-endian, so this 16-byte hash differs from one
                // computed over the UTF-8 bytes of the same password.
                varPassword = md5.ComputeHash(Encoding.Unicode.GetBytes(password));
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        public bool SaveUserName
        {
            get { return varSaveUserName; }
            set
            {
                varSaveUserName = value;
                // Clearing sets null, as the constructors do.
                if (!varSaveUserName) varUserName = null;
                // Info becomes an empty array here, not null, so UserNameStr's Info check does not
                // catch it; UserNameStr still returns "" because UserName is null in this state.
                if (!varSaveUserName && !varSavePassword) varInfo = new byte[0];
            }
        }
        public bool SavePassword
        {
            get { return varSavePassword; }
            set
            {
                varSavePassword = value;
                if (!varSavePassword) varPassword = null;
                if (!varSaveUserName && !varSavePassword) varInfo = new byte[0];
            }
        }
        public bool AutoLogin
        {
            get { return varAutoLogin; }
            set { varAutoLogin = value; }
        }
        public byte[] Info
        {
            get { return varInfo; }
        }
        public byte[] UserName
        {
            get { return varUserName; }
        }
        public byte[] Password
        {
            get { return varPassword; }
        }

        /// <summary>
        /// Returns "" when either byte array is null or decryption throws, so callers cannot tell a
        /// missing name from one that failed to decrypt.
        /// </summary>
        public string UserNameStr
        {
            get
            {
                if (varUserName == null) return "";
                if (varInfo == null) return "";
                try
                {
                    StringCrypt cr = new StringCrypt();
                    return cr.GetString(varInfo, varUserName);
                }
                catch (Exception ex)
                {
                    SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
                    return "";
                }
            }
        }
    }

    class AudioSettings
    {
        Guid varInDevice;
        Guid varOutDevice;
        bool varAudioAuto;

        /// <summary>
        /// The initializer 8 is always overwritten, because the class has only one constructor and
        /// it sets Quality.
        /// </summary>
        int varQuality = 8;

        public AudioSettings(Guid indevice, Guid outdevice, int quality, bool auto)
        {
            varInDevice = indevice;
            varOutDevice = outdevice;
            varQuality = quality;
            varAudioAuto = auto;
        }

        public Guid InDevice
        {
            get { return varInDevice; }
        }
        public Guid OutDevice
        {
            get { return varOutDevice; }
        }
        public int Quality
        {
            get { return varQuality; }
        }

        public bool AudioAuto
        {
            get { return varAudioAuto; }
        }
    }
}
