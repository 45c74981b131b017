/*
 * Parses contact search results: a 4-byte count, then for each contact an ID and four
 * length-prefixed strings (status, name, city and email), gathered into Contacts keyed by ID.
 */
using System.Collections.Generic;

namespace Client.Network.Responses
{
    public class SearchContactResultsResponse : PacketIn
    {
        private Dictionary<uint, SearchResult> varContacts = new Dictionary<uint, SearchResult>();

        public SearchContactResultsResponse(byte[] data) :
            base(ResponsePacketCodes.SearchContactResults, data)
        {
            uint num = ReadInt();
            uint id = uint.MaxValue;
            string name = string.Empty;
            string city = string.Empty;
            string email = string.Empty;
            string status = string.Empty;
            for (int i = 0; i < num; i++)
            {
                id = ReadInt();
                status = ReadPascalString();
                name = ReadPascalString();
                city = ReadPascalString();
                email = ReadPascalString();

                // A repeated ID makes Add throw, which fails the whole packet.
                varContacts.Add(id, new SearchResult(id, status, name, city, email));
            }
        }

        public Dictionary<uint, SearchResult> Contacts
        {
            get { return varContacts; }
        }
    }
}
