/*
 * Keeps one shared log file open for the process and appends timestamped lines to it, each tagged
 * with the reflected type and method name passed in. Until Open succeeds, and after Close or a
 * failed Open, writes are dropped because the writer is null. Every access to the writer and the
 * counter goes through varLocker, and every method swallows its own exceptions, so logging never
 * throws into callers.
 */
using System;
using System.IO;
using System.Reflection;

namespace Client.Tools
{
    internal static class SimpleLogger
    {
        /// <summary>
        /// Counts WriteException calls, including those made while no file is open.
        /// </summary>
        private static uint varExcCount;
        private static StreamWriter varFile = null;
        private static object varLocker = new object();

        public static void Open(string apppath, bool adddate)
        {
            try
            {
                lock (varLocker)
                {
                    string filename;
                    if (!adddate)
                    {
                        filename = apppath + "\\client.log";
                    }
                    else
                    {
                        // The timestamp uses dashes because colons are not allowed in Windows file
                        // names.
                        filename = apppath + "\\client " + DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss") + ".log";
                    }

                    // true opens the file in append mode, so reopening the same name adds to the
                    // existing log.
                    varFile = new StreamWriter(filename, true);
                    varExcCount = 0;
                }

                WriteMessage(MethodBase.GetCurrentMethod(), "Log Opened");

                lock (varLocker)
                {
                    varExcCount--;
                }
            }
            catch
            {
                lock (varLocker)
                {
                    // If the new writer could not be created, any writer left from an earlier Open
                    // is closed and cleared, so writes stop instead of going to the old file.
                    if (varFile != null)
                    {
                        varFile.Close();
                        varFile = null;
                    }
                }
            }
        }

        public static void WriteException(MethodBase context, Exception exc)
        {
            try
            {
                lock (varLocker)
                {
                    if (varFile != null)
                    {
                        varFile.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss\t") + context.ReflectedType.FullName + "." + context.Name + "    " + exc.Message);
                        varFile.Flush();
                    }
                    varExcCount++;
                }
            }
            catch { }
        }

        public static void WriteMessage(MethodBase context, string message)
        {
            try
            {
                lock (varLocker)
                {
                    if (varFile != null)
                    {
                        varFile.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss\t") + context.ReflectedType.FullName + "." + context.Name + "\t" + message);
                        varFile.Flush();
                    }
                }
            }
            catch { }
        }

        public static void Close()
        {
            try
            {
                // The text ends in \r\n and WriteLine adds another line break, which leaves a
                // blank line between sessions in an appended file.
                WriteMessage(MethodBase.GetCurrentMethod(), "Log Closed\r\n");
                lock (varLocker)
                {
                    varExcCount--;
                    if (varFile != null)
                    {
                        varFile.Close();
                        varFile = null;
                    }
                }
            }
            catch { }
        }

    }
}
