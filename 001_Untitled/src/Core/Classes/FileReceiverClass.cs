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

        public TcpListener Receiver;

        public FileReceiverClass()
        {

        }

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

            Byte[] fileName;
            Byte[] receivedBytes;
            Int32 i = 1;

            try
            {

                while (true)
                {
                    fileName = new Byte[2048];
                    receivedBytes = new Byte[819200];

                    Int32 ae = ClientSocket.Receive(fileName);


                    ASCIIEncoding asc1 = new ASCIIEncoding();
                    String file = asc1.GetString(fileName, 0, ae);


                    String receivedFileName = String.Empty;
                    String TotalNumberOfFiles = String.Empty;
                    String receivedFileSize = String.Empty;
                    String receivedRelativeFolder = String.Empty;
                    String deviceName = String.Empty;
                    String isMedia = String.Empty;

                    String[] allFileInfo = file.Split(';');

                    receivedFileName = allFileInfo[0];
                    receivedRelativeFolder = allFileInfo[1];
                    receivedFileSize = allFileInfo[2];
                    TotalNumberOfFiles = allFileInfo[3];
                    isMedia = allFileInfo[4];
                    deviceName = allFileInfo[5];

                    EnsureInsideWorkFolder(deviceName, receivedFileName);
                    EnsureInsideWorkFolder(deviceName, receivedFileName, receivedRelativeFolder);

                    if (!Directory.Exists(Path.Combine(deviceName, receivedFileName)))
                    {

                        Directory.CreateDirectory(Path.Combine(deviceName, receivedFileName));

                    }

                    while (File.Exists(Path.Combine(deviceName, receivedFileName, receivedRelativeFolder)))
                    {

                        if (receivedRelativeFolder.LastIndexOf(".") != -1)
                        {

                            receivedRelativeFolder = receivedRelativeFolder.Substring(0, receivedRelativeFolder.LastIndexOf(".")) + "(00)" + receivedRelativeFolder.Substring(receivedRelativeFolder.LastIndexOf("."));

                        }
                        else
                        {

                            receivedRelativeFolder += "(00)";

                        }

                    }

                    using (FileStream file1 = new FileStream(Path.Combine(deviceName, receivedFileName, receivedRelativeFolder), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        
                        Int32 totalReceived = 0;

                        while ((ae = ClientSocket.Receive(receivedBytes, Math.Min(receivedBytes.Length, Int32.Parse(receivedFileSize) - totalReceived), SocketFlags.None)) > 0)
                        {

                            totalReceived += ae;
                                
                            file1.Write(receivedBytes, 0, ae);
                            file1.Flush(true);

                            if (totalReceived == Int32.Parse(receivedFileSize))
                                break;

                        }

                    }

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

            String folder = Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String path = Path.GetFullPath(Path.Combine(Parts));

            if (!path.StartsWith(folder))
                throw new IOException("Path outside the service's folder: " + path);

        }

    }
}
