using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// The Droid Sync Manager service as mono-service hosts it, started from a removed dsync.s3db
    /// and stopped again on Dispose; with the small socket helpers a device's side needs.
    /// </summary>
    sealed class RunningService : IDisposable
    {
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Sync Manager");
        public static readonly string Database = Path.Combine(DataFolder, "dsync.s3db");
        public static readonly string Log = Path.Combine(DataFolder, "ServiceLog.txt");
        static readonly int[] Ports = { 5050, 8000, 8001, 8002, 8003 };

        public readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "dsm-" + Guid.NewGuid().ToString("N"));
        readonly Process host;

        /// <param name="withoutJava">Starts the service with no JAVA_HOME and no Java on its PATH.</param>
        public RunningService(bool withoutJava = false)
        {
            File.Delete(Database);
            File.Delete(Log);
            Directory.CreateDirectory(WorkFolder);
            var exe = typeof(Untitled.Service1).Assembly.Location;
            var start = new ProcessStartInfo("/usr/bin/mono",
                "/usr/lib/mono/4.5/mono-service.exe -l:\"" + Path.Combine(WorkFolder, "lock") + "\" -d:\"" + WorkFolder + "\" \"" + exe + "\"")
            { UseShellExecute = false };
            if (withoutJava)
            {
                start.EnvironmentVariables.Remove("JAVA_HOME");
                start.EnvironmentVariables["PATH"] = WorkFolder;
            }
            host = Process.Start(start);
            var until = DateTime.Now.AddSeconds(30);
            while (!Ports.All(IsListening))
            {
                if (DateTime.Now > until || host.HasExited)
                    throw new Exception("The service did not open its ports");
                Thread.Sleep(200);
            }
        }

        public static bool IsListening(int port)
        {
            // State 0A is LISTEN in /proc/net/tcp; the local address ends in the port in hex.
            return File.ReadAllLines("/proc/net/tcp").Skip(1)
                .Select(l => l.Trim().Split(' ').Where(w => w.Length > 0).ToArray())
                .Any(f => f[1].EndsWith(":" + port.ToString("X4")) && f[3] == "0A");
        }

        public static Socket Connect(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect("127.0.0.1", port);
            socket.ReceiveTimeout = 15000;
            return socket;
        }

        public static void Send(Socket socket, string text)
        {
            socket.Send(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Reads until the text read so far ends with end, or the peer closes.</summary>
        public static string ReadUntil(Socket socket, string end)
        {
            var text = new StringBuilder();
            var buffer = new byte[65536];
            int read;
            while (!text.ToString().EndsWith(end) && (read = socket.Receive(buffer)) > 0)
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
            return text.ToString();
        }

        public static byte[] ReadToEnd(Socket socket)
        {
            var all = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            while ((read = socket.Receive(buffer)) > 0)
                all.Write(buffer, 0, read);
            return all.ToArray();
        }

        /// <summary>Whether the peer closes the connection, with or without a reset, and sends nothing.</summary>
        public static bool ClosedUnanswered(Socket socket)
        {
            try
            {
                return socket.Receive(new byte[16]) == 0;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                return true;
            }
        }

        /// <summary>Signs a new device in with a password on port 8002, as a device does.</summary>
        public static string SignIn(string serial, string password)
        {
            using (var first = Connect(8002))
            {
                Send(first, serial + ";Phone");
                var status = ReadUntil(first, "\r\n");
                if (status != "-1\r\n")
                    return status;
            }
            using (var second = Connect(8002))
            {
                Send(second, password);
                var answer = ReadUntil(second, "\r\n");
                // The service lets the device browse a second after it answers "true".
                Thread.Sleep(1500);
                return answer;
            }
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            if (!host.WaitForExit(10000))
                host.Kill();
            Process.Start("pkill", "-f HTTPServer.jar").WaitForExit();
            Directory.Delete(WorkFolder, true);
        }
    }
}
