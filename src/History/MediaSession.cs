/*
 * Groups the media entries of one recording session and keeps an XML index file that lists them
 * beside their data files. A recording session starts empty and rewrites the whole index whenever
 * an entry is added, an entry closes on its own, or the session closes. A playback session reads
 * the index once and opens every listed entry for reading. The index stores times as
 * DateTime.ToBinary values and entry files by name only, so both sides resolve paths through
 * HistoryManager.GetHistoryPath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using Client.Tools;
using System.Reflection;
using Client.Network;

namespace Client.History
{
    class MediaSession
    {
        #region Private Members

        private DateTime varStart;
        private DateTime varEnd;
        private List<MediaEntry> varEntries;
        private string varFileName;
        /// <summary>
        /// Once true, the index stores varEnd as the end time instead of the time of writing.
        /// </summary>
        private bool varIsClosed;

        #endregion
        #region Ctors
        /// <summary>
        /// Starting recording (current) session.
        /// </summary>
        public MediaSession()
        {
            varStart = DateTime.Now;
            varEntries = new List<MediaEntry>(10);
            // No index file exists until the first entry is added or the session is closed.
            varFileName = "session_" + varStart.ToString("dd-MM-yyyy HH-mm-ss") + ".xml";
        }
        /// <summary>
        /// Opening the session for playing.
        /// </summary>
        /// <param name="filename">Only name, does not include folder path.</param>
        public MediaSession(string filename)
        {
            varFileName = filename;
            varEntries = new List<MediaEntry>(10);
            // Reads the index and opens each entry file; a missing or malformed index throws.
            ReadSessionFile();
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Recreates the index from scratch on every call: a root element holding one session
        /// element with start and end attributes, plus an empty entry element for each entry. No
        /// XML declaration is written, which ReadSessionFile relies on. A write error is only
        /// logged, so callers carry on with a stale or partial index.
        /// </summary>
        private void UpdateSessionFile()
        {
            XmlTextWriter writer = null;
            try
            {
                writer = new XmlTextWriter(HistoryManager.GetHistoryPath() + "\\" + varFileName, Encoding.UTF8);
                writer.WriteStartElement("root");
                writer.WriteStartElement("session");
                writer.WriteAttributeString("start", varStart.ToBinary().ToString());

                if (varIsClosed)
                    writer.WriteAttributeString("end", varEnd.ToBinary().ToString());
                else
                    writer.WriteAttributeString("end", DateTime.Now.ToBinary().ToString());

                foreach (MediaEntry entry in varEntries)
                {
                    writer.WriteStartElement("entry");
                    writer.WriteAttributeString("type", entry.Type.ToString());
                    writer.WriteAttributeString("start", entry.Start.ToBinary().ToString());
                    // An active entry reports the current time here, so its stored end moves
                    // forward with each rewrite until it closes.
                    writer.WriteAttributeString("end", entry.End.ToBinary().ToString());
                    writer.WriteAttributeString("user", entry.FromUser);
                    writer.WriteAttributeString("file", entry.FileName);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }
        private void ReadSessionFile()
        {
            XmlTextReader reader = null;
            try
            {

                varEntries.Clear();

                FileStream stream = new FileStream(HistoryManager.GetHistoryPath() + "\\" + varFileName,
                                                    FileMode.Open,FileAccess.Read);
                reader = new XmlTextReader(stream);
                // Without whitespace nodes, each Read lands on the next element, so the fixed
                // reads below expect exactly the layout that UpdateSessionFile writes.
                reader.WhitespaceHandling = WhitespaceHandling.None;

                reader.Read(); // reading root element
                reader.Read(); // reading session element

                varStart = DateTime.FromBinary(Int64.Parse(reader.GetAttribute("start")));
                varEnd = DateTime.FromBinary(Int64.Parse(reader.GetAttribute("end")));
                // Entry elements are empty, so the next node is either another entry or the
                // session's end tag.
                while (true)
                {
                    // reading next entry element
                    if (!reader.Read() || reader.NodeType == XmlNodeType.EndElement)
                        break;

                    StreamTypes type = (StreamTypes)Enum.Parse(typeof(StreamTypes), reader.GetAttribute("type"));
                    DateTime s = DateTime.FromBinary(Int64.Parse(reader.GetAttribute("start")));
                    DateTime e = DateTime.FromBinary(Int64.Parse(reader.GetAttribute("end")));
                    string u = reader.GetAttribute("user");
                    string f = reader.GetAttribute("file");
                 
                    // Creating the entry opens its data file; a missing file throws and aborts the
                    // whole load.
                    MediaEntry entry = new MediaEntry(type, u, f, s, e);
                    varEntries.Add(entry);                
                }
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
                // The entries already read are closed, since nothing can reach them afterwards.
                foreach (MediaEntry entry in varEntries)
                    entry.Close();
                // The caught exception is logged above and replaced by this generic one.
                throw new Exception("Session file is corrupted.");
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }
        #endregion

        #region Events Callback

        /// <summary>
        /// Rewrites the index when a recording entry closes by itself, so that its final end time
        /// is stored.
        /// </summary>
        void entry_Closed(object sender, EventArgs args)
        {
            // session entry is closed,
            // write info to xml
            UpdateSessionFile();
        }

        #endregion

        #region Public Methods

        public MediaEntry AddVideo(string from_user)
        {
            // The entry creates its data file immediately; the index is rewritten afterwards, so
            // it already lists the new, still active entry.
            MediaEntry entry = new MediaEntry(StreamTypes.Video);
            entry.FromUser = from_user;
            entry.Closed += entry_Closed;
            varEntries.Add(entry);
            // entry was added, 
            // write info to xml
            UpdateSessionFile();

            return entry;
        }
        /// <summary>
        /// Same as AddVideo, but for an audio entry.
        /// </summary>
        public MediaEntry AddAudio(string from_user)
        {
            MediaEntry entry = new MediaEntry(StreamTypes.Audio);
            entry.FromUser = from_user;
            entry.Closed += entry_Closed;
            varEntries.Add(entry);
            // entry was added, 
            // write info to xml
            UpdateSessionFile();

            return entry;
        }
        public void Close()
        {
            foreach (MediaEntry entry in varEntries)
            {
                if(entry.IsActive)
                {
                    // Unsubscribing first keeps each close from rewriting the index, which is
                    // written once below instead.
                    entry.Closed -= entry_Closed;
                    entry.Close();
                }             
            }
            // Both the flag and varEnd are set before the final rewrite, so the index stores this
            // close time.
            varIsClosed = true;

            this.varEnd = DateTime.Now;
            UpdateSessionFile();
        }
        public void Reset()
        {
            foreach (MediaEntry entry in varEntries)
            {
                entry.Playing = false;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the live list, so any changes callers make affect the session itself.
        /// </summary>
        public List<MediaEntry> Entries
        {
            get
            {
                return varEntries;
            }
        }
        /// <summary>
        /// Name of the index file, without the folder path.
        /// </summary>
        public string FileName
        {
            get
            {
                return varFileName;
            }
        }
        public string SessionName
        {
            get
            {
                return "Recording " + this.varStart.ToString();
            }
        }

        /// <summary>
        /// Earliest start across the entries; an empty list throws on the [0] access.
        /// </summary>
        public DateTime ActualStart
        {
            get 
            {
                DateTime min = varEntries[0].Start;
                foreach (MediaEntry entry in varEntries)
                {
                    if (entry.Start < min)
                        min = entry.Start;
                }

                return min;
            }

        }
        /// <summary>
        /// Latest end across the entries, where active entries count as now; an empty list throws
        /// on the [0] access.
        /// </summary>
        public DateTime ActualEnd
        {
            get
            {
                DateTime max = varEntries[0].End;
                foreach (MediaEntry entry in varEntries)
                {
                    if (entry.End > max)
                        max = entry.End;
                }

                return max;
            }
        }

        #endregion
    }
}
