/*
 * Carries one user found by a contact search: an ID, a nickname exposed as Name, three name parts,
 * and a combined Additional string for display.
 */
namespace Client
{
    public class SearchResult
    {
        private string varNickName;
        private string varFirstName;
        private string varMiddleName;
        private string varLastName;
        private uint varUserID;

        public SearchResult(uint id, string nick, string first, string middle, string last)
        {
            varNickName = nick;
            varFirstName = first;
            varMiddleName = middle;
            varLastName = last;
            varUserID = id;
        }

        public string Name
        {
            get { return varNickName; }
        }

        public string FirstName
        {
            get { return varFirstName; }
        }

        public string MiddleName
        {
            get { return varMiddleName; }
        }

        public string LastName
        {
            get { return varLastName; }
        }

        public uint UserID
        {
            get { return varUserID; }
        }

        public string Additional
        {
            get
            {
                // Builds "last first middle" and skips parts equal to "": last "L", first "F" and
                // an empty middle give "L F " with a trailing space. A null part is not equal to
                // "" and concatenates as nothing, which leaves an extra space.
                string additional = "";

                if (varLastName != "")
                {
                    additional = additional + varLastName + " ";
                }

                if (varFirstName != "")
                {
                    additional = additional + varFirstName + " ";
                }

                if (varMiddleName != "")
                {
                    additional += varMiddleName;
                }

                return additional;
            }
        }
    }
}
