/*
 * Turns a chat history file name into a display label. The constructor sorts the name into a
 * private chat or a dated chat and parses the matching parts. ToString and ChatName then build the
 * same label from those parsed fields.
 */
using System;

namespace Client
{
    class ChatFileEntry
    {
        public ChatFileEntry(string filename)
        {
            // Any name that contains "private_", at any position, takes the private branch.
            varIsPrivate = filename.IndexOf("private_") > -1;
            varFileName = filename;
            if (varIsPrivate)
            {
                // A name such as "private_bob.txt" splits into exactly three parts, and the middle
                // part is the user name.
                string[] partions = filename.Split('_', '.');
                if (partions.Length != 3)
                {
                    throw new Exception(filename + " is not valid chat history file");
                }
                varUserName = partions[1];
            }
            else
            {
                // A name shaped like "x_DD-MM-YYYY hh-mm-ss.ext" splits into eight parts, which
                // are then read as day, month, year, hour, minute and second.
                string[] partions = filename.Split('_', '-', ' ', '.');
                if (partions.Length != 8)
                {
                    throw new Exception(filename + " is not valid chat history file");
                }
                // int.Parse throws on parts that are not numbers, and the DateTime constructor
                // throws on values such as month 13.
                varDate = new DateTime(int.Parse(partions[3]), int.Parse(partions[2]), int.Parse(partions[1]), int.Parse(partions[4]), int.Parse(partions[5]), int.Parse(partions[6]));
            }
        }

        public override string ToString()
        {
            if (varIsPrivate)
                return "Chat with " + varUserName;
            else
                return "Chat " + varDate.ToString(@"dd-MM-yyyy HH:mm:ss");
        }

        private string varFileName;

        private DateTime varDate;

        private bool varIsPrivate;

        private string varUserName;

        public string FileName
        {
            get { return varFileName; }
        }

        public string ChatName 
        {
            get
            {
                if (varIsPrivate)
                    return "Chat with " + varUserName;
                else
                    return "Chat " + varDate.ToString(@"dd-MM-yyyy HH:mm:ss");
            }
        }
    }
}
