// Stands in for the chat server that can't be had: a small working replacement that answers the
// client's protocol from its own state. Started as: NorlarixServer.exe ADDRESS PORT [CLIENTVERSION]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NorlarixServer
{
    /// <summary>
    /// Listens for clients on PORT and for stream connections on PORT + 1, both on ADDRESS, which is
    /// also the relay address given to clients. The users come from users.txt beside the program.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.WriteLine("Usage: NorlarixServer.exe ADDRESS PORT [CLIENTVERSION]   (version defaults to 1.0.0.0; streams on PORT + 1)");
                return 1;
            }

            IPAddress address = IPAddress.Parse(args[0]);
            ushort port = ushort.Parse(args[1]);
            string version = args.Length > 2 ? args[2] : "1.0.0.0";
            string usersfile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt");

            ChatServer server = new ChatServer(usersfile, version, args[0], (ushort)(port + 1));

            TcpListener relay = new TcpListener(address, port + 1);
            relay.Start();
            Thread relaythread = new Thread(() => Accept(relay, socket => server.Relay.Run(socket)));
            relaythread.IsBackground = true;
            relaythread.Start();

            TcpListener chat = new TcpListener(address, port);
            chat.Start();
            Console.WriteLine("Chat server on " + args[0] + ":" + port + ", streams on port " + (port + 1) + ", client version " + version + ".");
            Accept(chat, socket => new ClientConnection(socket, server).Run());
            return 0;
        }

        /// <summary>
        /// Each connection is served on its own thread.
        /// </summary>
        static void Accept(TcpListener listener, Action<Socket> serve)
        {
            while (true)
            {
                Socket socket = listener.AcceptSocket();
                Thread thread = new Thread(() => serve(socket));
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
