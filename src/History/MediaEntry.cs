/*
 * Represents one recorded stream as a file of Ogg pages, for both recording and playback. The
 * recording constructor picks an unused file name; WriteData then appends raw pages, and Close
 * stamps the end time and raises Closed so that the owning session can rewrite its index. The
 * playback constructor opens an existing file. ReadOggPageSeq returns pages one at a time, and
 * SeekToPosition places the file near a time offset by probing pages and asking the codec for
 * their granule positions. Writing, reading and seeking all share a single 65535-byte buffer.
 */
using System;
using System.IO;
using Client.Network;
using System.Runtime.InteropServices;
using Client.Tools;

namespace Client.History
{
    public class MediaEntry
    {
        #region Private Members and Helper Methods

        /// <summary>
        /// End time, set by Close or passed to the playback constructor; End reports it only once
        /// the entry is inactive.
        /// </summary>
        private DateTime varStart;
        private DateTime varEnd;
        private StreamTypes varType;
        private bool varIsActive;
        private string varFromUser;
        /// <summary>
        /// File name without the folder; both constructors build the full path as GetHistoryPath
        /// plus this name.
        /// </summary>
        private string varFileName;
        private FileStream varFile;

        /// <summary>
        /// Scratch buffer of 65535 bytes, large enough for the biggest Ogg page: a 27-byte header,
        /// 255 lacing bytes and at most 255 × 255 body bytes, 65307 bytes in all.
        /// </summary>
        private byte[] varHelper;
        private ulong varPagesWritten;

        /// <summary>
        /// Size of the fixed Ogg page header; its last byte holds the number of lacing values.
        /// </summary>
        private readonly ushort MinOggHeaderSize = 27;
        #endregion

        #region Ctors
        /// <summary>
        /// Opening (reading) and locking file for reading.
        /// </summary>
        public MediaEntry(StreamTypes type, string user, string filename, DateTime start, DateTime end)
        {
            varType = type;
            varFromUser = user;
            varFileName = filename;

            // FileShare.Delete lets the history window delete the file while an entry read for an
            // earlier load of its list, and not yet collected, still holds it open.
            varFile = new FileStream(HistoryManager.GetHistoryPath() + "\\" + varFileName,
                                    FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

            varHelper = new byte[UInt16.MaxValue];

            varStart = start;
            varEnd = end;

            // Playback entries start inactive, so End returns the stored end time.
            varIsActive = false;
        }
        /// <summary>
        /// Starting recording (saving) of streamed data.
        /// </summary>
        public MediaEntry(StreamTypes type)
        {
            varHelper = new byte[UInt16.MaxValue];
            varType = type;
            varStart = DateTime.Now;
            varIsActive = true;
            // The name starts with the first letter of the type name, for example
            // V_entry_<timestamp> for video, and gets a numeric suffix below.
            varFileName = type.ToString()[0] + "_entry_" + varStart.ToString("dd-MM-yyyy HH-mm-ss");

            // Tries the suffixes -0, -1 and so on until no file with that name exists. A path
            // error also moves on to the next number, so the loop ends only on a name that does
            // not exist.
            UInt64 counter = 0;
            while (true)
            {
                try
                {
                    FileInfo info = new FileInfo(HistoryManager.GetHistoryPath() + "\\" + varFileName + "-" + counter.ToString());
                    if (info.Exists)
                    {
                        counter++;
                        continue;
                    }
                    break;
                }
                catch
                {
                    counter++;
                }
            }
            
            varFileName += "-" + counter.ToString();

            // The history folder must already exist; the add methods in HistoryManager try to
            // create it before this constructor runs.
            varFile = new FileStream(HistoryManager.GetHistoryPath() + "\\" + varFileName,
                                     FileMode.Create, FileAccess.Write);
        }
        #endregion

        #region Private Callbacks

        /// <summary>
        /// Reads the next page, hands it to the codec for streamno and frees the unmanaged copy,
        /// then asks the codec for the frame's keyframe flag and granule position. Returns false at
        /// end of file or when the codec reports any failure; a corrupt page throws from
        /// ReadOggPageSeq.
        /// </summary>
        private bool ReadOggInfo(uint streamno, ref bool keyframe, ref UInt64 granulepos)
        {
            IntPtr data = IntPtr.Zero;
            int hlen = 0, blen = 0;
            bool eos = false;

            ReadOggPageSeq(ref data, ref hlen, ref blen, ref eos);

            if (eos)
                return false;

            Codec.CodecResults code;
            code = Codec.PushEncodedBuffer(streamno, data, hlen, blen);
            // Freed before the result is checked, so the page copy is released whether the push
            // succeeds or fails.
            Marshal.FreeCoTaskMem(data);
            if (code != Codec.CodecResults.Success)
                return false;
            
            code = Codec.PopVideoFrameInfo(streamno, out keyframe, out granulepos);

            return code == Codec.CodecResults.Success; 
        }

        #endregion
        #region Public Methods
        
        /// <summary>
        /// Copies length bytes of unmanaged data through the scratch buffer into the file; a length
        /// above 65535 makes Marshal.Copy throw.
        /// </summary>
        public void WriteData(IntPtr data, int length)
        {
            Marshal.Copy(data, varHelper, 0, length);
            varFile.Write(varHelper, 0, length);
            // Flushed on each call, so the file holds every page written so far while recording
            // continues.
            varFile.Flush();
            varPagesWritten++;
        }
        /// <summary>
        /// End is stamped before Closed is raised, so a handler that reads End, such as the
        /// session's index writer, sees the final time.
        /// </summary>
        public void Close()
        {
            varIsActive = false;
            varEnd = DateTime.Now;
            varFile.Close();
            if (Closed != null)
            {
                EventArgs args = new EventArgs();
                Closed(this, args);
            }
        }
        /// <summary>
        /// Reads OGG pages from the file.
        /// </summary>
        /// <param name="data">Outputs header+body</param>
        /// <param name="hlength">Returns length of the OGG header.</param>
        /// <param name="blength">Returns length of the OGG body.</param>
        public void ReadOggPageSeq(ref IntPtr data, ref int hlength, ref int blength, ref bool eos)
        {
            // A zero-byte read at a page boundary is the normal end of the file. Any short read
            // below means the page is truncated.
            int red = varFile.Read(varHelper, 0, MinOggHeaderSize);
            if (red == 0)
            {
                eos = true;
                return;
            }
            if (red != MinOggHeaderSize)
            {
                // file is corrupted
                throw new Exception("The file format is not valid or file is corrupted.");
            }

            // Header byte 26 holds the lacing count. The lacing table is read right after the
            // header, so the header and body sit contiguously from offset 0.
            ushort lacing = varHelper[MinOggHeaderSize-1];
            red = varFile.Read(varHelper, MinOggHeaderSize, lacing);
            if (red != lacing)
            {
                // file is corrupted
                throw new Exception("The file format is not valid or file is corrupted.");
            }
            ushort headlen = (ushort)(MinOggHeaderSize + lacing);
            
            ushort bodylen = 0;
            // The body length is the sum of the lacing values. For example, lacing values 255 and
            // 10 give a 29-byte header and a 265-byte body.
            for (int i = MinOggHeaderSize; i < (MinOggHeaderSize + lacing); i++)
            {
                bodylen += varHelper[i];
            }

            red = varFile.Read(varHelper, headlen, bodylen);
            if (red != bodylen)
            {
                // file is corrupted
                throw new Exception("The file format is not valid or file is corrupted.");
            }
            
            eos = false;
            // The caller owns this unmanaged copy and must release it with Marshal.FreeCoTaskMem,
            // as ReadOggInfo does.
            data = Marshal.AllocCoTaskMem(headlen + bodylen);
            Marshal.Copy(varHelper, 0, data, headlen + bodylen);
            
            hlength = headlen;
            blength = bodylen;
        }
        public void SeekToStart()
        {
            varFile.Seek(0, SeekOrigin.Begin);
        }
        /// <summary>
        /// Binary search over the file for the page whose granule distance from the first frame
        /// page is within 1000 of the requested time offset in milliseconds. It leaves the file
        /// positioned at that page, or returns Failed when no such page is found.
        /// </summary>
        public SeekResult SeekToPosition(uint streamno, DateTime time)
        {
           
            // Times outside the entry's stored start and end are answered without reading the
            // file.
            if (time < varStart)
                return SeekResult.NotYet;
            if (time > varEnd)
                return SeekResult.Late;

            // The wanted offset from the entry start in milliseconds; for example, 12.5 seconds in
            // gives a diff of 12500.
            UInt64 diff = (UInt64) (time - varStart).TotalMilliseconds;

            bool keyframe = false;
            UInt64 granuleA = 0;
            UInt64 granuleB = 0;

            // skip the two header pages (header; comment and setup)
            SeekToStart();
            // The first frame page's granule position is the base that later pages are measured
            // from; the header pages hold none.
            for (int i = 0; i < 3; i++)
            {
                if (!ReadOggInfo(streamno, ref keyframe, ref granuleB))
                    return SeekResult.Failed;
            }

            // now we are a bit closer to the required position
            Int64 curPos = 0;
            // Each probe moves by half the previous step in the direction of side. In a
            // 1,000,000-byte file, the first probe is at 500,000 and the next at 250,000 or
            // 750,000.
            int side = 1;
            Int64 max = varFile.Length;

            byte[] page = new byte[4] { (byte)'O', (byte)'g', (byte)'g', (byte)'S' };

            while (true)
            {
                max = max / 2;
                // A zero step would probe the same place again forever.
                if (max == 0)
                    return SeekResult.Failed;
                curPos += side * max;

                varFile.Seek(curPos, SeekOrigin.Begin);
                // Only the 8192 bytes read at the probe position can contain the OggS capture
                // pattern searched for below.
                int red = varFile.Read(varHelper, 0, 8192);
                if (red <= 0)
                    return SeekResult.Failed;
                // Bytes past this read are left from earlier reads and are not searched.
                Array.Clear(varHelper, red, varHelper.Length - red);

                Int64 delta = ArrayExt.IndexOf<byte>(varHelper, page);
                // A match at offset 0 and no match (-1) both skip this block, and the loop probes
                // again with a halved step in the same direction.
                if (delta > 0)
                {
                    curPos += delta;
                    varFile.Seek(curPos, SeekOrigin.Begin);
                    // Each probed page is also pushed into the codec for streamno.
                    if (!ReadOggInfo(streamno, ref keyframe, ref granuleA))
                        return SeekResult.Failed;

                    // The page's granule distance from the base is compared directly with diff, so
                    // the 1000 window uses the same units. A page too far ahead sends the next
                    // probe backward, and one too far behind sends it forward.
                    if (granuleA - granuleB > diff)
                    {
                        if (granuleA - granuleB - diff < 1000)
                        {
                            // here we are !!
                            varFile.Seek(curPos, SeekOrigin.Begin);                          
                            break;
                        }
                        else
                            side = -1;

                    }
                    else
                    {
                        if (diff + granuleB - granuleA < 1000)
                        {
                            // here we are !!
                            varFile.Seek(curPos, SeekOrigin.Begin);                           
                            break;
                        }
                        else
                            side = 1;
                    }
                }
            }
            
            return SeekResult.Success;
        }

        #endregion

        #region Public Events
        public event EventHandler<EventArgs> Closed;
        #endregion
        #region Public Properties

        public bool IsActive
        {
            get
            {
                return varIsActive;
            }
        }
        public StreamTypes Type
        {
            get
            {
                return varType;
            }
        }
        public string FromUser
        {
            get
            {
                return varFromUser;
            }
            set
            {
                varFromUser = value;
            }
        }
        public string FileName
        {
            get
            {
                return varFileName;
            }
        }
        public DateTime Start
        {
            get
            {
                return varStart;
            }
        }

        /// <summary>
        /// While recording, End reports the current time, so an index written during recording
        /// stores the time it was written.
        /// </summary>
        public DateTime End
        {
            get
            {
                if (varIsActive)
                    return DateTime.Now;
                return varEnd;
            }
        }
        public string EntryName
        {
            get
            {
                return this.Type.ToString() + " from " + varFromUser + " " + varStart.ToString();
            }
        }

        public UInt64 PagesWritten
        {
            get
            {
                return varPagesWritten;
            }
        }

        /// <summary>
        /// Cleared for every entry by MediaSession.Reset; nothing in this class reads it.
        /// </summary>
        public bool Playing { get; set; }
        #endregion
    }
}
