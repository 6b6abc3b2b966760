// SqlServer: a stand-in for SQL Server for this project's tests and local runs. It is not SQL
// Server and holds none of its code. DBTool and the FW library reach the named instance
// (local)\ASM200 through System.Data.SqlClient; this program answers them the way the instance
// would, speaking just enough TDS 7.4 for the calls the project makes, and keeps each database
// as an SQLite file in its data folder. Every answer is computed from what it is sent and what
// it stores. The design is in sqlserver-standin.md of the project's shared notes.
//
// Start: MONO_IOMAP=all mono SqlServer.exe [--port 14330] [--data <folder>] [--version 11.0.2100.60]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SqlServerStandIn
{
    static class Program
    {
        public const string Instance = "ASM200";

        static int Main(string[] args)
        {
            int port = 14330;
            string data = "data", version = "11.0.2100.60";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--version": version = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            var store = new Store(Path.GetFullPath(data), version);
            RegisterInstance();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => Browser(udp, port, version)) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in " + version + ": instance " + Instance + " on 127.0.0.1:" + port + ", data in " + Path.GetFullPath(data));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(new Session(client, store).Run) { IsBackground = true }.Start();
            }
        }

        /// <summary>Lists the instance where an installed one is listed (Mono keeps HKLM in /etc/mono/registry).</summary>
        static void RegisterInstance()
        {
            foreach (var path in new[] { @"Software\Microsoft\Microsoft SQL Server", @"Software\Wow6432Node\Microsoft\Microsoft SQL Server" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(path))
                        key.SetValue("InstalledInstances", new[] { Instance }, RegistryValueKind.MultiString);
                }
                catch (Exception e) { Console.Error.WriteLine("could not write HKLM\\" + path + ": " + e.Message); }
            }
        }

        /// <summary>SQL Server Browser (SSRP): answers 0x04 + instance name with the instance's TCP port.</summary>
        static void Browser(UdpClient udp, int port, string version)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try { request = udp.Receive(ref from); }
                catch (SocketException) { continue; }
                if (request.Length < 2 || request[0] != 0x04) continue;
                string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!instance.Equals(Instance, StringComparison.OrdinalIgnoreCase)) continue;
                var text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + Instance
                    + ";IsClustered;No;Version;" + version + ";tcp;" + port + ";;");
                var reply = new byte[text.Length + 3];
                reply[0] = 0x05; reply[1] = (byte)text.Length; reply[2] = (byte)(text.Length >> 8);
                text.CopyTo(reply, 3);
                udp.Send(reply, reply.Length, from);
            }
        }
    }
}
