/*
 * Talks to a device over TCP port 7000 to list its folders, download files and ask for a stream.
 * Each request is UTF-8 text sent on one socket: a bare path (or "-1") for a listing, "d;path" for
 * a download and "s;path" for a stream. ConnectToClient replaces the socket whenever it is not
 * connected, and GetDirectoryMap and DownloadFile call it before sending. RequestStream does not,
 * so it needs a connection made by an earlier call. Downloads report progress and completion
 * through the two events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Collections.ObjectModel;

namespace Service_Manager.Core
{
    class FileBrowsingClass
    {
        public string ClientIP { get; private set; }

        private Socket ClientSocket;
        

        /// <summary>
        /// Only creates the socket; the first ConnectToClient call replaces this unconnected socket
        /// with one it connects.
        /// </summary>
        public FileBrowsingClass(string ClientIPAddress)
        {
            try
            {
                ClientIP = ClientIPAddress;
                
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Dials the parameter, not the ClientIP property, and keeps a socket that is still
        /// connected.
        /// </summary>
        public void ConnectToClient(string ClientIP)
        {
            try
            {
                if (ClientSocket == null || !ClientSocket.Connected)
                {
                    // A socket that was connected once can't connect again.
                    ClientSocket?.Close();
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    ClientSocket.Connect(ClientIP, 7000);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void DownloadFile(FolderModule _module, string _selectedpath) 
        {
            string fileToBeDownloaded = ResolveDownloadPath(_selectedpath, _module.Name);

            ConnectToClient(ClientIP);

            byte[] buffer = new byte[1048576];
            byte[] infoBuffer = Encoding.UTF8.GetBytes(string.Join(";", new string[] { "d", _module.Path }));
            ClientSocket.Send(infoBuffer, 0, infoBuffer.Length, SocketFlags.None);
            int receivedsize = 0;
            int totalsize = 0;

            // The loop stops once the received byte count equals this size. With a different count
            // it ends only when the device closes the connection, and no completion event is
            // raised. Example: a 2,500,000-byte file arriving as full 1,048,576-byte buffers
            // reports 1048576, 2097152 and then 2500000, followed by completion.
            int filesz = _module.FileSize;
            using (System.IO.FileStream fileToWrite = new System.IO.FileStream(fileToBeDownloaded, System.IO.FileMode.Create))
            {
                try
                {
                    while ((receivedsize = ClientSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None)) > 0)
                    {
                        totalsize += receivedsize;
                        fileToWrite.Write(buffer, 0, receivedsize);
                        OnProgressUpdated(filesz, totalsize, _module.Name);
                        if (totalsize == filesz)
                        {
                            fileToWrite.Flush();
                            OnDownloadCompleted();
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // The partial file is closed and deleted before the error is rethrown, so a
                    // failed download leaves no file behind.
                    fileToWrite.Close();
                    System.IO.File.Delete(fileToBeDownloaded);
                    throw;
                }
            }

        }

        /// <summary>
        /// Rejects a file name that escapes the folder. Example: base "C:\Downloads" with name
        /// "..\x.txt" resolves to "C:\x.txt", which lacks the prefix "C:\Downloads\", so an
        /// IOException is thrown. A rooted name is rejected the same way, because Combine returns
        /// it unchanged.
        /// </summary>
        private static string ResolveDownloadPath(string baseFolder, string fileName)
        {
            string fullBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            string fullTarget = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullBase, fileName));
            string prefix = fullBase.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            if (!fullTarget.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.IOException("The file name does not resolve to a location inside the download folder.");
            }
            return fullTarget;
        }

        public void GetDirectoryMap(ref ObservableCollection<FolderModule> coll, string ReqAddress = "-1")
        {
            if (!ClientSocket.Connected)
            {
                ConnectToClient(this.ClientIP);
            }
            // The collection is emptied before the request, so a failed call leaves it empty.
            coll.Clear();
            
            byte[] buffer = Encoding.UTF8.GetBytes(ReqAddress);
            ClientSocket.Send(buffer, 0, buffer.Length, SocketFlags.None);

            byte[] readBuffer = new byte[1048576];
            int received = 0;
            List<string> folderLines = new List<string>();
            List<string> fileLines = new List<string>();
            // After a one-second wait, the first Receive throws a timeout SocketException if
            // nothing arrives within three seconds.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
            ClientSocket.ReceiveTimeout = 3000;
            // The listing has no end mark: it has ended when no more of it comes for half a second.
            System.IO.MemoryStream listing = new System.IO.MemoryStream();
            do
            {
                received = ClientSocket.Receive(readBuffer);
                listing.Write(readBuffer, 0, received);
            }
            while (received > 0 && ClientSocket.Poll(500000, SelectMode.SelectRead));
            // A received count of 0 means the device closed the connection; the listing read so
            // far is still parsed, and only an entirely empty listing becomes an error.
            if (received == 0)
            {
                // The device closed the connection: the next request connects anew.
                ClientSocket.Close();
                if (listing.Length == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
            }

            
            string receivedText = Encoding.UTF8.GetString(listing.ToArray());

            System.IO.StringReader reader = new System.IO.StringReader(receivedText);

            while (reader.Peek() != -1)
            {
                string line =  reader.ReadLine();
                // Each line is "name;path;size", and a name ending in "/" marks a folder; a line
                // with fewer than three fields makes the later index access throw.
                string[] splt = line.Split(';');
                if (splt[0].EndsWith("/"))
                {
                    folderLines.Add(line);
                }
                else {
                    fileLines.Add(line);
                }
            }
            // Folders are added before files, and each group is sorted by whole line, which puts
            // names first.
            folderLines.Sort();
            fileLines.Sort();

                 for (int i=0; i < folderLines.Count; i++)
                 {
                     string[] folderData = folderLines[i].Split(';');
                     int result;
                     // A size that is not an integer becomes -1.
                     coll.Add(new FolderModule() { Name = folderData[0], Path = folderData[1], FileSize = int.TryParse(folderData[2],out result) ? result: -1});
                 }
                 for (int i=0; i < fileLines.Count; i++)
                 {
                     string[] fileData = fileLines[i].Split(';');
                     int result;
                     coll.Add(new FolderModule() { Name = fileData[0], Path = fileData[1], FileSize = int.TryParse(fileData[2], out result) ? result : -1 });
                 }
        }

        public void RequestStream(string FilePath)
        {
            // Sends on the current socket with no connect step.
            ClientSocket.Send(Encoding.UTF8.GetBytes("s;" + FilePath));
        }

        public event DownloadComplete OnDownloadComplete;

        public delegate void DownloadComplete();

        public event ProgressUpdated OnProgressUpdate;

        public delegate void ProgressUpdated(int totalsize, int progress, string filename);

        protected virtual void OnDownloadCompleted() {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot leave a null delegate to invoke.
            DownloadComplete handler = OnDownloadComplete;
            if (handler != null)
                handler();
        }
        protected virtual void OnProgressUpdated(int totalsize, int progress, string filename)
        {
            ProgressUpdated handler = OnProgressUpdate;
            if (handler != null)
                handler(totalsize, progress, filename);
        }
    }
}
