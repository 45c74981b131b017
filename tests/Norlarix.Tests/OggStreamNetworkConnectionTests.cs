/*
 * Runs OggStreamNetworkConnection against a loopback TcpListener whose accepted socket acts as the
 * server writing raw Ogg pages. Open attaches the events to wait handles and the page list, then
 * connects. OpenToListener also accepts the peer and waits for OnEstablish. Each test sends pages
 * split over several writes or joined into one, then waits for whole pages with WaitFor. Received
 * copies each page out of unmanaged memory and frees it. Dispose closes the connection, the peer
 * and the listener after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Client.Network;
using Xunit;

namespace Norlarix.Tests
{
    /// <summary>
    /// The stream connection against a loopback listener: Ogg pages in, control bytes in, and a refused connect.
    /// </summary>
    public class OggStreamNetworkConnectionTests : IDisposable
    {
        /// <summary>
        /// Port 0 makes the OS choose a free port, which is read back from LocalEndpoint.
        /// </summary>
        TcpListener varListener = new TcpListener(IPAddress.Loopback, 0);
        Socket varPeer;
        OggStreamNetworkConnection varConnection;
        /// <summary>
        /// Holds header length, body length and the full page bytes for each page received.
        /// Received and WaitFor share its lock.
        /// </summary>
        List<Tuple<ushort, ushort, byte[]>> varPages = new List<Tuple<ushort, ushort, byte[]>>();
        ManualResetEvent varEstablished = new ManualResetEvent(false);
        ManualResetEvent varDisconnected = new ManualResetEvent(false);

        public OggStreamNetworkConnectionTests()
        {
            varListener.Start();
        }

        void Open(ushort port)
        {
            varConnection = OggStreamNetworkConnection.Create(IPAddress.Loopback.GetAddressBytes(), port, 3);
            // Handlers are attached before Connect so that an early establish or disconnect is not
            // missed.
            varConnection.OnEstablish += sender => varEstablished.Set();
            varConnection.OnDisconnect += (sender, arg) => varDisconnected.Set();
            varConnection.OnReceive += Received;
            varConnection.Connect();
        }

        void OpenToListener()
        {
            Open((ushort)((IPEndPoint)varListener.LocalEndpoint).Port);
            // AcceptSocket blocks until the connection attempt arrives. NoDelay stops the small
            // Sends below from being held back and merged.
            varPeer = varListener.AcceptSocket();
            varPeer.NoDelay = true;
            Assert.True(varEstablished.WaitOne(5000));
        }

        void Received(OggStreamNetworkConnection sender, OnReceiveOggArg arg)
        {
            // The event hands over unmanaged memory holding the header, then the body. The handler
            // copies it and frees it with FreeCoTaskMem, so each page buffer is released here.
            byte[] page = new byte[arg.HeaderLength + arg.BodyLength];
            Marshal.Copy(arg.Data, page, 0, page.Length);
            Marshal.FreeCoTaskMem(arg.Data);
            lock (varPages)
            {
                varPages.Add(Tuple.Create(arg.HeaderLength, arg.BodyLength, page));
                // PulseAll wakes a WaitFor blocked on the same lock.
                Monitor.PulseAll(varPages);
            }
        }

        List<Tuple<ushort, ushort, byte[]>> WaitFor(int count)
        {
            lock (varPages)
            {
                // Waits up to 5 seconds in 100 ms slices, rechecking the count. It returns a copy
                // of whatever arrived, even if short, so the assertions show the shortfall.
                DateTime end = DateTime.Now.AddSeconds(5);
                while (varPages.Count < count && DateTime.Now < end) Monitor.Wait(varPages, 100);
                return varPages.ToList();
            }
        }

        /// <summary>
        /// A page of 27 header bytes, the segment table and a body of the segments' total length.
        /// </summary>
        static byte[] Page(params byte[] segments)
        {
            // For example, Page(255, 10) is 27 + 2 + 265 = 294 bytes with a 29-byte header. Only
            // the "OggS" capture pattern and the segment count at offset 26 are set; the other
            // header fields stay zero.
            byte[] page = new byte[27 + segments.Length + segments.Sum(x => x)];
            new byte[] { (byte)'O', (byte)'g', (byte)'g', (byte)'S' }.CopyTo(page, 0);
            page[26] = (byte)segments.Length;
            segments.CopyTo(page, 27);
            // Each body byte is its own offset truncated to a byte, so a shifted or mixed-up body
            // would fail the byte comparison.
            for (int i = 27 + segments.Length; i < page.Length; i++) page[i] = (byte)i;
            return page;
        }

        public void Dispose()
        {
            if (varConnection != null) varConnection.Disconnect();
            if (varPeer != null) varPeer.Close();
            varListener.Stop();
        }

        [Fact]
        public void PageSplitOverReadsComesOutWhole()
        {
            OpenToListener();
            byte[] page = Page(255, 10);

            // The first read, 20 bytes, ends inside the 27-byte fixed header. The second ends at
            // byte 28, just after the first segment-table byte. The third carries the rest.
            varPeer.Send(page, 0, 20, SocketFlags.None);
            Thread.Sleep(200);
            varPeer.Send(page, 20, 8, SocketFlags.None);
            Thread.Sleep(200);
            varPeer.Send(page, 28, page.Length - 28, SocketFlags.None);

            List<Tuple<ushort, ushort, byte[]>> pages = WaitFor(1);
            Assert.Single(pages);
            // 29 is 27 plus two table bytes, and 265 is 255 + 10.
            Assert.Equal(29, pages[0].Item1);
            Assert.Equal(265, pages[0].Item2);
            Assert.Equal(page, pages[0].Item3);
        }

        [Fact]
        public void PagesInOneReadComeOutOneByOne()
        {
            OpenToListener();
            byte[] first = Page(255, 10);
            byte[] second = Page(3);

            // Three pages go in one write. Page(3) gives a 28-byte header and a 3-byte body.
            varPeer.Send(first.Concat(second).Concat(first).ToArray());

            List<Tuple<ushort, ushort, byte[]>> pages = WaitFor(3);
            Assert.Equal(3, pages.Count);
            Assert.Equal(first, pages[0].Item3);
            Assert.Equal(28, pages[1].Item1);
            Assert.Equal(3, pages[1].Item2);
            Assert.Equal(second, pages[1].Item3);
            Assert.Equal(first, pages[2].Item3);
        }

        [Fact]
        public void LargestPagesBackToBackComeOutWhole()
        {
            OpenToListener();
            // 255 segments of 255 bytes, the most a one-byte segment count allows: a 282-byte
            // header and a 65025-byte body, 65307 bytes per page.
            byte[] page = Page(Enumerable.Repeat((byte)255, 255).ToArray());

            varPeer.Send(page.Concat(page).ToArray());

            List<Tuple<ushort, ushort, byte[]>> pages = WaitFor(2);
            Assert.Equal(2, pages.Count);
            Assert.Equal(page, pages[1].Item3);
            // WaitOne(0) only tests the current state, checking that the large pages caused no
            // disconnect.
            Assert.False(varDisconnected.WaitOne(0));
        }

        [Fact]
        public void RefusedConnectDisconnectsWithoutEstablish()
        {
            // The port is read before Stop, so the connection goes to a port where nothing
            // listens.
            ushort port = (ushort)((IPEndPoint)varListener.LocalEndpoint).Port;
            varListener.Stop();

            Open(port);

            Assert.True(varDisconnected.WaitOne(5000));
            // The pause gives a late OnEstablish time to fire before the test asserts it never
            // did.
            Thread.Sleep(200);
            Assert.False(varEstablished.WaitOne(0));
            Assert.Equal(OggStreamNetworkConnectionStates.Disconnected, varConnection.State);
        }
    }
}
