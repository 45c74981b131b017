/*
 * Holds one contact-list entry for display: a name, a numeric user ID, a category that is always
 * "General", and a status code. The Status text, image path and color string are all derived from
 * that code, and setting StatusCode is the only place that keeps the Status text in step with it.
 */
using Client.Network;

namespace Client
{
    public class Contact
    {
        private string varName;
        private string varStatus;
        private uint varID;
        private string varCategory;
        private StatusCodes varStatusCode = StatusCodes.Undefined;

        public Contact(string name, StatusCodes code, uint id)
        {
            varName = name;
            // Assigned through the property rather than the field, so Status is filled in at
            // construction too.
            StatusCode = code;
            varID = id;
            varCategory = "General";
        }

        public string Name
        {
            get { return varName; }
            set { varName = value; }
        }

        public string Status
        {
            get { return varStatus; }
        }

        public uint UserID
        {
            get { return varID; }
        }

        public string Category
        {
            get { return varCategory; }
        }

        public StatusCodes StatusCode
        {
            get { return varStatusCode; }

            // Status has no setter of its own and is rebuilt here from the enum name, e.g.
            // StatusCodes.Online gives "Online".
            set
            {
                varStatusCode = value;
                varStatus = varStatusCode.ToString();
            }
        }

        /// <summary>
        /// Relative image path for Online or Offline; every other code, Undefined included, yields
        /// an empty string.
        /// </summary>
        public string StatusImage
        {
            get
            {
                if (varStatusCode == StatusCodes.Online)
                {
                    return @"..\Images\online.png";
                }
                else if (varStatusCode == StatusCodes.Offline)
                {
                    return @"..\Images\offline.png";
                }
                else
                    return "";
            }
        }

        public string StatusColor
        {
            get
            {
                if (varStatusCode == StatusCodes.Online)
                {
                    return "#FF45BCF4";
                }
                else if (varStatusCode == StatusCodes.Offline)
                {
                    return "#FF779DAC";
                }
                return "#FF000000";
            }
        }
    }
}
