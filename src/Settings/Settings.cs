using System.Xml.Serialization;

namespace Client.Settings
{
    #region Enums

    /// <summary>
    /// Stored as a byte, so values must fit in 0 to 255.
    /// </summary>
    public enum AlertCodes : byte
    {
        Online = 0,
        Offline = 1,
        Message = 2,
        InstantMessage = 3
    }

    internal enum SettingCategories
    {
        All,
        AudioSettings,
        VideoSettings,
        NetworkSettings,
        GeneralSettings,
        LoginSettings,
        AlertsSettings
    }

    public enum SendShortcuts : byte
    {
        Enter,
        CtrlEnter
    }

    #endregion Enums
}
