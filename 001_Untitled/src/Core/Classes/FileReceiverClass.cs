/*
 * Receives files pushed over TCP port 8003, one thread per connection, and writes them relative to
 * the process's current directory. A connection carries a series of files, each announced by a
 * semicolon-separated header of relative folder, file name, size, file count, media flag and
 * device name, followed by exactly that many content bytes. ReceiveFile checks the target with
 * EnsureInsideWorkFolder, creates the folder, renames rather than overwrites, and stops after the
 * announced count or on any error.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Untitled.Core.Classes
{
    class FileReceiverClass
    {

        /// <summary>
        /// Created by StartWork, not the constructor, so it is null until StartWork runs.
        /// </summary>
        public TcpListener Receiver;

        public FileReceiverClass()
        {

        }

        /// <summary>
        /// Accepts forever, so it blocks the calling thread; an exception from accept or thread
        /// start is ignored and the loop accepts again.
        /// </summary>
        public void StartWork()
        {

            //Using a custom port different from auth port
            Receiver = new TcpListener(IPAddress.Any, 8003);
            Receiver.Start();

            while (true)
            {

                try
                {

                    Socket sock = Receiver.AcceptSocket();

                    new Thread(() => ReceiveFile(sock)).Start();

                }
                catch (Exception)
                {
                }

            }

        }

        private void ReceiveFile(Socket ClientSocket)
        {

            Byte[] header;
            Byte[] receivedBytes;
            // Files received on this connection, starting at 1 so that it equals
            // TotalNumberOfFiles once the last file is written.
            Int32 i = 1;

            try
            {

                while (true)
                {
                    header = new Byte[2048];
                    receivedBytes = new Byte[819200];

                    Int32 received = ClientSocket.Receive(header);


                    ASCIIEncoding ascii = new ASCIIEncoding();
                    String headerText = ascii.GetString(header, 0, received);


                    String receivedFileName = String.Empty;
                    String TotalNumberOfFiles = String.Empty;
                    String receivedFileSize = String.Empty;
                    String receivedRelativeFolder = String.Empty;
                    String deviceName = String.Empty;
                    String isMedia = String.Empty;

                    // Whatever one Receive returned is taken as the whole header; fewer than six
                    // fields throws here, and the outer catch ends the connection.
                    String[] allFileInfo = headerText.Split(';');

                    receivedRelativeFolder = allFileInfo[0];
                    receivedFileName = allFileInfo[1];
                    receivedFileSize = allFileInfo[2];
                    TotalNumberOfFiles = allFileInfo[3];
                    isMedia = allFileInfo[4];
                    deviceName = allFileInfo[5];

                    // Folder and folder plus name are both checked; a path outside the current
                    // directory throws IOException, ending the connection before anything is
                    // created.
                    EnsureInsideWorkFolder(deviceName, receivedRelativeFolder);
                    EnsureInsideWorkFolder(deviceName, receivedRelativeFolder, receivedFileName);

                    if (!Directory.Exists(Path.Combine(deviceName, receivedRelativeFolder)))
                    {

                        Directory.CreateDirectory(Path.Combine(deviceName, receivedRelativeFolder));

                    }

                    // Inserts "(00)" before the last dot until the name is free, e.g. a.jpg
                    // becomes a(00).jpg, then a(00)(00).jpg if that exists too; a name with no dot
                    // gets it appended.
                    while (File.Exists(Path.Combine(deviceName, receivedRelativeFolder, receivedFileName)))
                    {

                        if (receivedFileName.LastIndexOf(".") != -1)
                        {

                            receivedFileName = receivedFileName.Substring(0, receivedFileName.LastIndexOf(".")) + "(00)" + receivedFileName.Substring(receivedFileName.LastIndexOf("."));

                        }
                        else
                        {

                            receivedFileName += "(00)";

                        }

                    }

                    using (FileStream file = new FileStream(Path.Combine(deviceName, receivedRelativeFolder, receivedFileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        
                        Int32 totalReceived = 0;

                        // Each read asks only for the bytes still missing, e.g. size 1000000 asks
                        // for 819200, then 180800. A size of 0 asks for 0 bytes, gets 0 and leaves
                        // an empty file; a peer close also returns 0 and ends the file short.
                        while ((received = ClientSocket.Receive(receivedBytes, Math.Min(receivedBytes.Length, Int32.Parse(receivedFileSize) - totalReceived), SocketFlags.None)) > 0)
                        {

                            totalReceived += received;
                                
                            file.Write(receivedBytes, 0, received);
                            file.Flush(true);

                            if (totalReceived == Int32.Parse(receivedFileSize))
                                break;

                        }

                    }

                    // The count is taken from each file's own header.
                    if (Int32.Parse(TotalNumberOfFiles) == i)
                        break;
                    else
                        i++;

                }

            }
            catch (Exception)
            {
            }
            finally
            {

                ClientSocket.Close();

            }

        }

        /// <summary>
        /// Throws unless the path of Parts lies inside the folder the service runs in.
        /// </summary>
        private static void EnsureInsideWorkFolder(params String[] Parts)
        {

            // The current directory with exactly one trailing separator, so a sibling folder whose
            // name merely starts with the same text does not pass the prefix test.
            String folder = Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.Combine restarts at a rooted part and GetFullPath resolves "..", so a rooted
            // folder or one climbing with ".." ends up outside the prefix and throws.
            String path = Path.GetFullPath(Path.Combine(Parts));

            if (!path.StartsWith(folder))
                throw new IOException("Path outside the service's folder: " + path);

        }

    }
}
