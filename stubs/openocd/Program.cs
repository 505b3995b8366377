// Stand-in for the openocd program together with the debug probe and the board behind it
// (OpenOCD itself cannot run here without a probe and an MCU). Connection starts it as
// <InstallRoot>\bin\openocd.exe with a -c script and drives it over the Tcl port; the bench file
// named by OPENOCD_STUB_BENCH says what is plugged in (its directives: see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OpenOCDStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            string script = String.Join("; ", args.Where((a, i) => i > 0 && args[i - 1] == "-c"));
            // Listen first, before any other start-up work: the caller tries to connect only briefly.
            int at = script.LastIndexOf("tcl_port ");
            int port = at < 0 ? 6666 : Int32.Parse(new string(script.Skip(at + 9).TakeWhile(Char.IsDigit).ToArray()));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"Error: couldn't bind tcl to socket on port {port}: {e.Message}");
                return 1;
            }

            Bench bench = Bench.Load();
            Board board = new Board(bench);
            new Sprite(board);
            new Lr1110(board);
            new NrfModem(board);
            Ocd ocd = new Ocd(board);
            try
            {
                ocd.Configure(script);
            }
            catch (TclError e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
            board.Info($"Listening on port {port} for tcl connections");
            if (File.Exists("/proc/self/stat"))
            {
                // Nobody can shut us down once the program that started us is gone.
                int parent = ParentId();
                new Thread(() =>
                {
                    while (ParentId() == parent)
                    {
                        Thread.Sleep(500);
                    }
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }
            // Connection opens one client per server. Not listening after it frees the port at
            // once, so a new server can take it even while this one is still being killed.
            TcpClient client = listener.AcceptTcpClient();
            listener.Stop();
            Serve(client, ocd);
            return 0;
        }

        static int ParentId()
        {
            return Int32.Parse(File.ReadAllText("/proc/self/stat").Split(')')[1].Split(' ')[2]);
        }

        /// <summary>The Tcl-port client: requests and replies each end in 0x1A.</summary>
        static void Serve(TcpClient client, Ocd ocd)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                List<byte> request = new List<byte>();
                byte[] buffer = new byte[65536];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != 0x1A)
                        {
                            request.Add(buffer[i]);
                            continue;
                        }
                        string reply = ocd.Request(Encoding.UTF8.GetString(request.ToArray()));
                        request.Clear();
                        byte[] bytes = Encoding.UTF8.GetBytes(reply + "\x1A");
                        stream.Write(bytes, 0, bytes.Length);
                        if (ocd.ShutdownRequested)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
