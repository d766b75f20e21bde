using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static Tests.RunningService;

namespace Tests
{
    public class ServiceTests
    {
        const string Master = "master";

        static void SetMasterPassword()
        {
            Assert.True(new Service_Manager.AuthenticationHandler().setAdminPassword(Master));
        }

        static string MakeFolder(RunningService service, params string[] files)
        {
            var folder = Path.Combine(service.WorkFolder, "shared");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            foreach (var file in files)
                File.WriteAllText(Path.Combine(folder, file), "bytes of " + file);
            return folder;
        }

        static string SignInWithFolder(RunningService service, params string[] files)
        {
            var folder = MakeFolder(service, files);
            SetMasterPassword();
            Assert.Equal("true\r\n", SignIn("SERIAL1", Master));
            return folder;
        }

        [Fact]
        public void StartCreatesDatabaseListenersAndLog()
        {
            using (new RunningService())
            {
                using (var db = new SQLiteConnection("Data Source=" + Database))
                {
                    db.Open();
                    var tables = new SQLiteCommand("select name from sqlite_master where type = 'table' order by name", db).ExecuteReader();
                    var names = new System.Collections.Generic.List<string>();
                    while (tables.Read())
                        names.Add(tables.GetString(0));
                    Assert.Equal(new[] { "tbAdmin", "tbDeviceStatus", "tbUser" }, names);
                }
                var log = File.ReadAllText(Log);
                Assert.Contains("Starting Server", log);
                Assert.Contains("Server Is Running", log);
            }
        }

        [Fact]
        public void SignInWithoutMasterPasswordGetsMinus4()
        {
            using (new RunningService())
            {
                // A device that sends its serial too late is dropped; the next one is still answered.
                using (var slow = Connect(8002))
                    Assert.True(ClosedUnanswered(slow));
                using (var socket = Connect(8002))
                {
                    Send(socket, "SERIAL1;Phone");
                    Assert.Equal("-4\r\n", ReadUntil(socket, "\r\n"));
                }
            }
        }

        [Fact]
        public void SignInWithMasterPasswordRegistersAnAllowedAdmin()
        {
            using (new RunningService())
            {
                SetMasterPassword();
                using (var first = Connect(8002))
                {
                    Send(first, "SERIAL1;Phone");
                    Assert.Equal("-1\r\n", ReadUntil(first, "\r\n"));
                }
                // Another device that connects meanwhile is not taken for the one giving its password.
                using (var other = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    other.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                    other.Connect("127.0.0.1", 8002);
                    other.ReceiveTimeout = 15000;
                    Send(other, "SERIAL2;Phone");
                    Assert.True(ClosedUnanswered(other));
                }
                using (var second = Connect(8002))
                {
                    Send(second, "wrong");
                    Assert.Equal("false\r\n", ReadUntil(second, "\r\n"));
                    Send(second, Master);
                    Assert.Equal("true\r\n", ReadUntil(second, "\r\n"));
                }
                var device = new Service_Manager.AuthenticationHandler().getRegisteredDevices().Single();
                Assert.True(device.IsAllowed && device.IsAdmin);
                Thread.Sleep(1500);
                Assert.Equal("-3\r\n", SignIn("SERIAL1", Master));
            }
        }

        [Fact]
        public void SignedInDeviceBrowsesDrivesAndFolders()
        {
            using (var service = new RunningService())
            {
                var folder = SignInWithFolder(service, "a.txt");
                using (var socket = Connect(8000))
                {
                    Send(socket, "1");
                    Assert.StartsWith("/\n", ReadUntil(socket, "-\n"));
                    Send(socket, folder);
                    var listing = ReadUntil(socket, "\n-\n");
                    Assert.Contains(Path.Combine(folder, "a.txt") + "\n", listing);
                    Assert.Contains("sub\\\n", listing);
                }
            }
        }

        [Fact]
        public void DeviceThatHasNotSignedInDoesNotStopBrowsing()
        {
            using (var service = new RunningService())
            {
                var folder = MakeFolder(service, "a.txt");
                SetMasterPassword();
                using (var stranger = Connect(8000))
                {
                    Send(stranger, folder);
                    Assert.True(ClosedUnanswered(stranger));
                }
                Assert.Equal("true\r\n", SignIn("SERIAL1", Master));
                using (var socket = Connect(8000))
                {
                    Send(socket, folder);
                    Assert.Contains("a.txt", ReadUntil(socket, "\n-\n"));
                }
            }
        }

        [Fact]
        public void SignedInDeviceFetchesAFile()
        {
            using (var service = new RunningService())
            {
                var folder = SignInWithFolder(service, "a.txt");
                using (var socket = Connect(8000))
                {
                    Send(socket, "d;" + Path.Combine(folder, "a.txt"));
                    Assert.Equal("0;a.txt;14;bytes of a.txt", Encoding.UTF8.GetString(ReadToEnd(socket)));
                }
            }
        }

        [Fact]
        public void SignedInDeviceFetchesAFolderOverPort8001()
        {
            using (var service = new RunningService())
            {
                var folder = SignInWithFolder(service, "a.txt", "b.txt");
                using (var socket = Connect(8000))
                {
                    Send(socket, "d;" + folder);
                    Assert.Equal("1;", ReadUntil(socket, ";"));
                    var received = Enumerable.Range(0, 2).Select(i =>
                    {
                        // A device reads as many bytes as the header gives; these end in ".txt".
                        using (var file = Connect(8001))
                            return ReadUntil(file, ".txt");
                    }).OrderBy(s => s).ToArray();
                    Assert.Equal("shared;\r\na.txt;14;2;\r\nbytes of a.txt", received[0]);
                    Assert.Equal("shared;\r\nb.txt;14;2;\r\nbytes of b.txt", received[1]);
                }
            }
        }

        [Fact]
        public void SignedInDeviceFetchesAFolderFileOver2GB()
        {
            using (var service = new RunningService())
            {
                var folder = SignInWithFolder(service);
                const long size = (1L << 31) + 10;
                using (var big = File.Create(Path.Combine(folder, "big.bin")))
                    big.SetLength(size);
                using (var socket = Connect(8000))
                {
                    Send(socket, "d;" + folder);
                    Assert.Equal("1;", ReadUntil(socket, ";"));
                    using (var file = Connect(8001))
                    {
                        Assert.Equal("shared;\r\nbig.bin;" + size + ";1;\r\n", ReadUntil(file, ";1;\r\n"));
                        long received = 0;
                        var buffer = new byte[1 << 20];
                        int read;
                        while ((read = file.Receive(buffer)) > 0)
                            received += read;
                        Assert.Equal(size, received);
                    }
                }
            }
        }

        [Fact]
        public void StreamRequestServesTheFileOverHttp()
        {
            using (var service = new RunningService())
            {
                var folder = SignInWithFolder(service, "song.mp3");
                using (var socket = Connect(8000))
                {
                    Send(socket, "st;" + Path.Combine(folder, "song.mp3"));
                    var answer = ReadUntil(socket, "\r\n8081\r\n");
                    Assert.Equal("1\r\n8081\r\n", answer);
                    for (var tries = 0; ; tries++)
                    {
                        try
                        {
                            Assert.Equal("bytes of song.mp3", new WebClient().DownloadString("http://127.0.0.1:8081/"));
                            break;
                        }
                        catch (WebException) when (tries < 50)
                        {
                            Thread.Sleep(200);
                        }
                    }
                }
            }
        }

        [Fact]
        public void StreamRequestWithoutJavaSaysSo()
        {
            using (var service = new RunningService(withoutJava: true))
            {
                var folder = SignInWithFolder(service, "song.mp3");
                using (var socket = Connect(8000))
                {
                    Send(socket, "st;" + Path.Combine(folder, "song.mp3"));
                    Assert.Equal("Java not installed\r\n", ReadUntil(socket, "\r\n"));
                }
            }
        }

        [Fact]
        public void FilesSentOnPort8003LandUnderDeviceAndFolder()
        {
            using (var service = new RunningService())
            using (var socket = Connect(8003))
            {
                Send(socket, "Music;a.txt;5;2;0;Phone");
                Thread.Sleep(500);
                // The first file's bytes and the second file's header can arrive in one read.
                Send(socket, "first" + "Music;a.txt;6;2;0;Phone");
                Thread.Sleep(500);
                Send(socket, "second");
                Thread.Sleep(1000);
                var landed = Path.Combine(service.WorkFolder, "Phone", "Music");
                Assert.Equal("first", File.ReadAllText(Path.Combine(landed, "a.txt")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(landed, "a(00).txt")));
            }
        }
    }
}
