using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Service_Manager.Core;
using Xunit;

namespace Tests
{
    public class FileBrowsingTests
    {
        /// <summary>
        /// A device's side of the file browser on 127.0.0.1:7000: the listing for any request, the
        /// file's bytes for "d;path". A connection gets that many answers; then the next request
        /// closes it unanswered, or resets it.
        /// </summary>
        sealed class DeviceStandIn : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 7000);

            public DeviceStandIn(string listing, byte[] file, int answers = int.MaxValue, bool reset = false)
            {
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                            using (var socket = listener.AcceptSocket())
                            {
                                var buffer = new byte[4096];
                                int read, answered = 0;
                                while ((read = socket.Receive(buffer)) > 0 && answered++ < answers)
                                    socket.Send(Encoding.UTF8.GetString(buffer, 0, read).StartsWith("d;") ? file : Encoding.UTF8.GetBytes(listing));
                                if (reset)
                                    socket.LingerState = new LingerOption(true, 0);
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
        public void DirectoryMapReadsAListingLongerThanOneRead()
        {
            var listing = string.Concat(Enumerable.Range(0, 40000).Select(i => "f" + i + ".txt;/sdcard/f" + i + ".txt;1\n"));
            using (new DeviceStandIn(listing, null))
            {
                var entries = new ObservableCollection<FolderModule>();
                new FileBrowsingClass("127.0.0.1").GetDirectoryMap(ref entries);
                Assert.Equal(40000, entries.Count);
            }
        }

        [Fact]
        public async Task DirectoryMapFailsWhenTheDeviceHasClosedTheConnectionThenConnectsAnew()
        {
            using (new DeviceStandIn("a.txt;/sdcard/a.txt;1\n", null, answers: 1))
            {
                var browser = new FileBrowsingClass("127.0.0.1");
                var entries = new ObservableCollection<FolderModule>();
                browser.GetDirectoryMap(ref entries);
                var dropped = Task.Run(() => browser.GetDirectoryMap(ref entries));
                Assert.Same(dropped, await Task.WhenAny(dropped, Task.Delay(15000)));
                await Assert.ThrowsAsync<SocketException>(() => dropped);
                browser.GetDirectoryMap(ref entries);
                Assert.Equal("a.txt", entries.Single().Name);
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
        public void DownloadThatTheDeviceResetsFailsAndLeavesNoFile()
        {
            var folder = NewFolder();
            using (new DeviceStandIn("", null, answers: 0, reset: true))
            {
                var module = new FolderModule { Name = "a.txt", Path = "/sdcard/a.txt", FileSize = 10 };
                Assert.Throws<SocketException>(() => new FileBrowsingClass("127.0.0.1").DownloadFile(module, folder));
                Assert.False(File.Exists(Path.Combine(folder, "a.txt")));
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
