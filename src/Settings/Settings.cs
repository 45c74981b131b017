/*
 * Setting categories, where All comes first and so takes the default value 0.
 */
using System.Xml.Serialization;

namespace Client.Settings
{
    #region Enums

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

    #endregion Enums
}
