/*
 * Keeps settings for every AlertCodes value, rebuilt from a possibly partial dictionary so each
 * code has an entry. It also turns an alert whose notice is enabled into an entry in a Notices
 * list.
 */
using System;
using System.Collections.Generic;

namespace Client.Settings
{
    class AlertsSettings
    {
        Dictionary<AlertCodes, AlertInfo> varAlerts;
        bool varEnableAlerts;

        public AlertsSettings(Dictionary<AlertCodes, AlertInfo> alerts, bool enable)
        {
            varEnableAlerts = enable;
            varAlerts = new Dictionary<AlertCodes, AlertInfo>();
            // Codes missing from alerts get sound and notice off and an empty path, which
            // AlertInfo turns into the default sound file. New AlertInfo objects are built, so
            // later edits here do not touch the caller's entries.
            foreach (AlertCodes code in Enum.GetValues(typeof(AlertCodes)))
            {
                bool playsound = false;
                bool shownotice = false;
                string path = "";
                if (alerts.ContainsKey(code))
                {
                    playsound = alerts[code].PlaySound;
                    shownotice = alerts[code].ShowNotice;
                    path = alerts[code].SoundPath;
                }
                varAlerts.Add(code, new AlertInfo(code, playsound, path, shownotice));
            }
        }

        public bool AddNoticeIfEnabled(Notices notices, AlertCodes code, string text)
        {
            // The constructor adds every declared AlertCodes member, so this lookup succeeds for
            // each of them.
            AlertInfo ai = varAlerts[code];
            // Only ShowNotice is checked here; neither EnableAlerts nor PlaySound is consulted.
            if (!ai.ShowNotice) return false;
            string txt = "";
            if (code == AlertCodes.Online) txt = String.Format("Contact {0} is now online.", text);
            else if (code == AlertCodes.Offline) txt = String.Format("Contact {0} is now offline.", text);
            else if (code == AlertCodes.Message) txt = text;
            else if (code == AlertCodes.InstantMessage) txt = text;
            // The notice is added with UInt32.MaxValue as its user id and AlertMessage as its
            // type, whatever the code.
            notices.Add(new Notice(UInt32.MaxValue, txt, NoticeTypes.AlertMessage, null, true, true));
            return true;
        }

        public Dictionary<AlertCodes, AlertInfo> Alerts
        {
            get { return varAlerts; }
        }

        public bool EnableAlerts
        {
            get { return varEnableAlerts; }
            set { varEnableAlerts = value; }
        }

        public String this[AlertCodes code]
        {
            get
            {
                return varAlerts[code].SoundPath;
            }
        }
    }
}
