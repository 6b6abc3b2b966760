/*
 * Runs a console server that starts a SocketServerComponent on the loopback address, at the port
 * given as the only argument. It prints each accepted client, each block of received data decoded
 * as UTF-8, and each closed connection, and it stops when Enter is pressed. The per-client
 * handlers are attached inside CompleteAccept, so every accepted client gets its own pair.
 */
using System;
using System.Net;
using System.Text;

using Lorvolin.Bus.Asx.FW.SocketLib;

namespace SocketServerExample
{
    /// <summary>
    /// SocketServerComponent を 127.0.0.1 の指定ポートで起動し、接続したクライアントと受信した文字列を表示します。
    /// 使い方: SocketServerExample.exe ポート番号
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            // Anything other than exactly one integer argument ends the program with exit code 1
            // before any server is created.
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: SocketServerExample.exe <port>");
                return 1;
            }

            using (var server = new SocketServerComponent())
            {
                server.ListenIPAddress = IPAddress.Loopback;
                server.ListenPortNo = port;
                server.CompleteAccept += (sender, e) =>
                {
                    AsyncSocketClient client = e.SocketClient;
                    if (client == null)
                    {
                        // Accepting failed; the reason is in ListenError.
                        Console.WriteLine("accept failed: {0}", server.ListenError);
                        return;
                    }
                    Console.WriteLine("accepted: {0}", client);
                    client.CompleteReceive += (s, r) =>
                        Console.WriteLine("{0}: {1}", client, Encoding.UTF8.GetString(client.ReceiveData));
                    client.SocketClosed += (s, r) => Console.WriteLine("closed: {0}", client);
                };

                server.Start();
                Console.WriteLine("listening on 127.0.0.1:{0}. Press Enter to stop.", port);
                Console.ReadLine();
                server.Stop();
            }
            return 0;
        }
    }
}
