/*
 * Packets in these tests are a two-byte big-endian payload length, a response code byte and the
 * payload. Each handler registered with RegisterPacketHandler is expected to get the whole packet,
 * header included, in arrival order, however the bytes were split or joined over reads. Codes with
 * no handler are skipped. Each test gets a fresh connection and peer from the constructor and
 * tears them down in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client.Network;
using Client.Network.Sessions;
using Xunit;

namespace Norlarix.Tests
{
    /// <summary>
    /// The connection against a loopback listener, with the XOR session that it sets up without a handshake.
    /// </summary>
    public class SecuredNetworkConnectionTests : IDisposable
    {
        TcpListener varListener = new TcpListener(IPAddress.Loopback, 0);
        Socket varPeer;
        SecuredNetworkConnection varConnection;
        List<byte[]> varReceived = new List<byte[]>();

        public SecuredNetworkConnectionTests()
        {
            varListener.Start();
            varConnection = SecuredNetworkConnection.Create(IPAddress.Loopback.GetAddressBytes(),
                (ushort)((IPEndPoint)varListener.LocalEndpoint).Port, typeof(XOREncryptedSession), new byte[64]);
            // Both codes go to the same Received, so one list records everything in dispatch
            // order.
            varConnection.RegisterPacketHandler(ResponsePacketCodes.ContactList, Received);
            varConnection.RegisterPacketHandler(ResponsePacketCodes.ServerPing, Received);
            varConnection.Connect();
            // AcceptSocket blocks until the connection made by Connect arrives; NoDelay keeps
            // small Sends from being merged.
            varPeer = varListener.AcceptSocket();
            varPeer.NoDelay = true;
        }

        void Received(SecuredNetworkConnection sender, OnReceiveArg arg)
        {
            lock (varReceived)
            {
                // Stored under the lock that WaitFor also takes; PulseAll wakes it.
                varReceived.Add(arg.Data);
                Monitor.PulseAll(varReceived);
            }
        }

        List<byte[]> WaitFor(int count)
        {
            lock (varReceived)
            {
                DateTime end = DateTime.Now.AddSeconds(5);
                while (varReceived.Count < count && DateTime.Now < end) Monitor.Wait(varReceived, 100);
                return varReceived.ToList();
            }
        }

        public void Dispose()
        {
            varConnection.Disconnect();
            varPeer.Close();
            varListener.Stop();
        }

        [Fact]
        public void PacketSplitOverReadsIsDispatchedWhole()
        {
            // Length 4 counts only the payload after the code byte, 7 bytes in all. The first read
            // carries just the length and the second the code plus two payload bytes.
            byte[] packet = { 0, 4, (byte)ResponsePacketCodes.ContactList, 1, 2, 3, 4 };

            varPeer.Send(packet, 0, 2, SocketFlags.None);
            Thread.Sleep(200);
            varPeer.Send(packet, 2, 3, SocketFlags.None);
            Thread.Sleep(200);
            varPeer.Send(packet, 5, 2, SocketFlags.None);

            List<byte[]> received = WaitFor(1);
            Assert.Single(received);
            Assert.Equal(packet, received[0]);
        }

        [Fact]
        public void PacketsInOneReadGoToTheHandlersOfTheirCodes()
        {
            byte[] ping = { 0, 1, (byte)ResponsePacketCodes.ServerPing, 9 };
            // ChatList has no handler and an empty payload, so it is 3 bytes. Placed in the
            // middle, it checks that the reader skips it and stays aligned for the next packet.
            byte[] other = { 0, 0, (byte)ResponsePacketCodes.ChatList };
            byte[] list = { 0, 2, (byte)ResponsePacketCodes.ContactList, 5, 6 };

            varPeer.Send(ping.Concat(other).Concat(list).ToArray());

            List<byte[]> received = WaitFor(2);
            // The pause and recount check that nothing further, such as the ChatList packet, is
            // delivered late.
            Thread.Sleep(200);
            Assert.Equal(2, WaitFor(2).Count);
            Assert.Contains(received, p => p.SequenceEqual(ping));
            Assert.Contains(received, p => p.SequenceEqual(list));
        }

        [Fact]
        public void PacketsInOneSendAreHandledInTheOrderSent()
        {
            // 200 four-byte packets alternate between the two handled codes. The payload byte i (0
            // to 199) makes each packet distinct, so the order comparison means something.
            List<byte[]> sent = Enumerable.Range(0, 200).Select(i => new byte[] { 0, 1,
                (byte)(i % 2 == 0 ? ResponsePacketCodes.ContactList : ResponsePacketCodes.ServerPing), (byte)i }).ToList();

            varPeer.Send(sent.SelectMany(p => p).ToArray());

            Assert.Equal(sent, WaitFor(sent.Count));
        }

        [Fact]
        public void DropAfterReconnectIsReportedThoughDisconnectWasCalledOnTheDroppedOne()
        {
            AutoResetEvent established = new AutoResetEvent(false);
            AutoResetEvent disconnected = new AutoResetEvent(false);
            varConnection.OnDisconnect += (sender, arg) => disconnected.Set();

            // Closing the peer drops the connection from the server side. Disconnect is then
            // called on the already-dropped connection before reconnecting.
            varPeer.Close();
            Assert.True(disconnected.WaitOne(5000));
            varConnection.Disconnect();

            varConnection.OnEstablish += sender => established.Set();
            // The same object reconnects, and its second drop must still raise OnDisconnect.
            // Because disconnected is an AutoResetEvent, the first WaitOne consumed the first
            // signal.
            varConnection.Connect();
            varPeer = varListener.AcceptSocket();
            Assert.True(established.WaitOne(5000));
            varPeer.Close();

            Assert.True(disconnected.WaitOne(5000));
        }
    }
}
