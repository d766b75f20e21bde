using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Service_Manager.Core;
using Xunit;

namespace Tests
{
    public class FileBrowsingTests
    {
        /// <summary>
        /// A device's side of the file browser on 127.0.0.1:7000: the listing for any request, the
        /// file's bytes for "d;path".
        /// </summary>
        sealed class DeviceStandIn : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 7000);

            public DeviceStandIn(string listing, byte[] file)
            {
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        using (var socket = listener.AcceptSocket())
                        {
                            var buffer = new byte[4096];
                            int read;
                            while ((read = socket.Receive(buffer)) > 0)
                                socket.Send(Encoding.UTF8.GetString(buffer, 0, read).StartsWith("d;") ? file : Encoding.UTF8.GetBytes(listing));
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dsm-" + Guid.NewGuid().ToString("N"), "downloads")).FullName;
        }

        [Fact]
        public void DirectoryMapListsFoldersThenFilesEachSorted()
        {
            using (new DeviceStandIn("b.txt;/sdcard/b.txt;5\nzdir/;/sdcard/zdir/;-\na.txt;/sdcard/a.txt;x\nadir/;/sdcard/adir/;-\n", null))
            {
                var entries = new ObservableCollection<FolderModule>();
                new FileBrowsingClass("127.0.0.1").GetDirectoryMap(ref entries);
                Assert.Equal(new[] { "adir/", "zdir/", "a.txt", "b.txt" }, entries.Select(e => e.Name));
                Assert.Equal(new[] { -1, -1, -1, 5 }, entries.Select(e => e.FileSize));
                Assert.Equal("/sdcard/b.txt", entries[3].Path);
            }
        }

        [Fact]
        public void DownloadWritesTheFileIntoTheChosenFolderAndReportsProgress()
        {
            var folder = NewFolder();
            var bytes = Encoding.UTF8.GetBytes("the file's bytes");
            using (new DeviceStandIn("", bytes))
            {
                var browser = new FileBrowsingClass("127.0.0.1");
                var progress = 0;
                var completed = false;
                browser.OnProgressUpdate += (total, done, name) => progress = done;
                browser.OnDownloadComplete += () => completed = true;
                browser.DownloadFile(new FolderModule { Name = "a.txt", Path = "/sdcard/a.txt", FileSize = bytes.Length }, folder);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "a.txt")));
                Assert.Equal(bytes.Length, progress);
                Assert.True(completed);
            }
        }

        [Fact]
        public void DownloadRefusesANameLeadingOutOfTheChosenFolder()
        {
            var folder = NewFolder();
            var module = new FolderModule { Name = "../evil.txt", Path = "/sdcard/evil.txt", FileSize = 1 };
            Assert.Throws<IOException>(() => new FileBrowsingClass("127.0.0.1").DownloadFile(module, folder));
            Assert.False(File.Exists(Path.Combine(folder, "..", "evil.txt")));
        }
    }
}
