/*
 * Keeps the client's history files open and writes to them: one group chat log, one private chat
 * log per user id, and at most one media recording session. All of them live in the per-user
 * folder returned by GetHistoryPath. Callers open a log, write text to it and then close it, and
 * every write is flushed at once. The chat methods catch and log their errors, then return false
 * or do nothing. The media session is read and replaced only under varSessionLocker.
 */
using System;
using System.IO;
using System.Reflection;
using Client.Tools;
using Client.Network;
using System.Collections.Generic;

namespace Client.History
{
    static class HistoryManager
    {

        #region Private Members
        /// <summary>
        /// Open group chat writer; while it is null, WriteChatMessage does nothing.
        /// </summary>
        private static StreamWriter varChatHistory = null;
        /// <summary>
        /// Private chat writers keyed by user id; an id stays here from a successful create until
        /// its close.
        /// </summary>
        private static Dictionary<uint, StreamWriter> varInstantChats = new Dictionary<uint, StreamWriter>();
        /// <summary>
        /// Current recording session; StartNewMediaSession replaces it and CloseMediaSession sets
        /// it back to null.
        /// </summary>
        private static MediaSession varMediaSession = null;
        private static object varSessionLocker = new object();

        #endregion
        #region Public Methods

        public static void StartNewMediaSession()
        {
            lock (varSessionLocker)
            {
                // Replaces any existing session without calling its Close.
                varMediaSession = new MediaSession();
            }
        }
        public static void CloseMediaSession()
        {
            lock (varSessionLocker)
            {
                if (varMediaSession != null)
                {
                    varMediaSession.Close();
                    varMediaSession = null;
                }
            }
        }
        /// <summary>
        /// Returns null when no session is running. The folder is created first because the entry's
        /// constructor opens its file inside it; a folder error is only logged.
        /// </summary>
        public static MediaEntry AddAudioEntry(string from_user)
        {
            try
            {
                string path = HistoryManager.GetHistoryPath();
                DirectoryInfo info = new DirectoryInfo(path);
                if (!info.Exists)
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                 Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }           
            lock (varSessionLocker)
            {
                if (varMediaSession == null)
                    return null;
                return varMediaSession.AddAudio(from_user);
            }
        }
        /// <summary>
        /// Same steps as AddAudioEntry, but for a video entry.
        /// </summary>
        public static MediaEntry AddVideoEntry(string from_user)
        {
            try
            {
                string path = HistoryManager.GetHistoryPath();
                DirectoryInfo info = new DirectoryInfo(path);
                if (!info.Exists)
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
            lock (varSessionLocker)
            {
                if (varMediaSession == null)
                    return null;
                return varMediaSession.AddVideo(from_user);
            }
        }
        /// <summary>
        /// Creates chat history file.
        /// </summary>
        /// <returns>Returns true if successful.</returns>
        public static bool CreateChatHistoryFile()
        {
            try
            {
                // Closing first finishes any earlier log, writing its closing line and renaming
                // it, so an open writer is never simply replaced.
                CloseChatHistoryFile();

                string path = HistoryManager.GetHistoryPath();
                DirectoryInfo info = new DirectoryInfo(path);
                if (!info.Exists)
                {
                    Directory.CreateDirectory(path);
                }

                // The name has a c_ prefix and the start time down to the second, as in
                // c_chat_<day-month-year hour-minute-second>.txt; the prefix is removed when the
                // log closes.
                string name = string.Format
                    ("{0}\\c_chat_{1}.txt", path, DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss"));
                // Append mode reuses the file if one with the same second-resolution name already
                // exists.
                varChatHistory = new StreamWriter(name, true);
                // This call has to come after varChatHistory is set, because WriteChatMessage
                // writes nothing while the writer is null.
                HistoryManager.WriteChatMessage
                    ("Chat started " + DateTime.Now.ToString("dd-MM-yyyy HH:mm") + "\r\n");
                
                return true;
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
                return false;
            }
        }
        /// <summary>
        /// Closes .txt file with chat history.
        /// </summary>
        public static void CloseChatHistoryFile()
        {
            try
            {
                if (varChatHistory != null)
                {
                    // The closing line is written before the writer is closed and cleared, because
                    // WriteChatMessage needs the open writer.
                    HistoryManager.WriteChatMessage
                        ("Chat closed " + DateTime.Now.ToString("dd-MM-yyyy HH:mm") + "\r\n\r\n");
                    varChatHistory.Close();
                    varChatHistory = null;
                    
                    string folder = HistoryManager.GetHistoryPath();
                    DirectoryInfo info = new DirectoryInfo(folder);
                    // Every c_*.txt file in the folder is renamed, not only the one just closed,
                    // so older logs that still have the prefix lose it here as well.
                    FileInfo[] chats = info.GetFiles("c_*.txt");
                    foreach (FileInfo file in chats)
                    {
                        try
                        {
                            // Drops the first two characters, so c_chat_x.txt becomes chat_x.txt.
                            // A move that fails, for example because the target already exists, is
                            // ignored and that file keeps its prefix.
                            string j = file.Name.Substring(2);
                            string n = Path.GetDirectoryName(file.FullName) + "\\" + j;

                            file.MoveTo(n);
                        }
                        catch { }
                    }
                
                }
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Creates .txt file for instant chat.
        /// </summary>
        /// <param name="userid">Userid is used as key in instant chats dictionary.</param>
        /// <param name="username">Username is used for file name.</param>
        /// <returns>Returns true if successful.</returns>
        public static bool CreateInstantChatHistoryFile(uint userid, string username)
        {
            try
            {
                // A second create for the same id returns false and leaves the open log untouched.
                if (varInstantChats.ContainsKey(userid))
                    return false;

                string folder = HistoryManager.GetHistoryPath();
                DirectoryInfo info = new DirectoryInfo(folder);
                if (!info.Exists)
                {
                    Directory.CreateDirectory(folder);
                }

                string name = string.Format
                    ("{0}\\private_{1}.txt", folder, username);

                // The resolved file must lie inside the history folder. For example, user name
                // x\..\..\y resolves to y.txt one level above the folder, fails this check, and
                // the method logs the error and returns false.
                string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                    + Path.DirectorySeparatorChar;
                name = Path.GetFullPath(name);
                if (!name.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Invalid user name for instant chat history file.");

                // OpenOrCreate followed by a seek to the end appends to an earlier log for the
                // same user name. ReadWrite sharing lets other handles open the file in the
                // meantime.
                Stream file = new FileStream(name, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                file.Seek(0, SeekOrigin.End);

                StreamWriter chat = new StreamWriter(file);
                
                // The writer is registered before the opening line is written, because
                // WriteInstantChatMessage looks it up by id.
                varInstantChats.Add(userid, chat);

                HistoryManager.WriteInstantChatMessage(userid,
                    "Chat started " + DateTime.Now.ToString("dd-MM-yyyy HH:mm") + "\r\n");
                return true;
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
                return false;
            }
        }

        public static void CloseInstantChatHistoryFile(uint userid)
        {
            try
            {
                // An unknown id is logged and nothing is written.
                if (!varInstantChats.ContainsKey(userid))
                    throw new Exception("Closing non existing instant chat file.");

                HistoryManager.WriteInstantChatMessage(userid, 
                    "Chat closed " + DateTime.Now.ToString("dd-MM-yyyy HH:mm") + "\r\n\r\n");
                // Closing the writer also closes its file stream; removing the key afterwards lets
                // the same id be created again.
                varInstantChats[userid].Close();
                varInstantChats.Remove(userid);
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }
        public static void WriteInstantChatMessage(uint userid, string text)
        {
            try
            {
                // Text for an id that has no open log is logged as an error and dropped.
                if (!varInstantChats.ContainsKey(userid))
                    throw new Exception("Closing non existing instant chat file.");

                varInstantChats[userid].Write(text);
                // Flushed after every write, so the file holds all text written so far even if the
                // log is never closed.
                varInstantChats[userid].Flush();
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }
 

        public static void WriteChatMessage(string text)
        {
            try
            {
                // Text written while no group log is open is silently dropped.
                if (varChatHistory != null)
                {
                    varChatHistory.Write(text);
                    varChatHistory.Flush();
                }
            }
            catch (Exception e)
            {
                Client.Tools.SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), e);
            }
        }
        #endregion
        #region Public Properties And Helpers
        /// <summary>
        /// Every history file lives under AppDataPath\History\&lt;current user name&gt;, so the
        /// folder follows whoever NetworkManager reports as the current user at the time of the
        /// call.
        /// </summary>
        public static string GetHistoryPath()
        {
            return Client.App.AppDataPath + "\\History\\" + 
                   NetworkManager.CurrentUser.Name + "";
        }
        public static bool IsChatHistOpened
        {
            get
            {
                return varChatHistory != null;
            }
        }
        public static bool IsMediaSessionStarted
        {
            get
            {
                lock (varSessionLocker)
                {
                    return varMediaSession != null;
                }
            }
        }
        #endregion
    }
}
