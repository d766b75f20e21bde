/*
 * Runs the server side of device browsing and transfer. An authentication thread on port 8002
 * checks each client's serial and passwords through the AuthenticationHandler and records the
 * outcome per remote IP address in IsClientAllowed. A second thread accepts port 8000 connections
 * and passes only those from addresses marked true to SocketConnection, which serves text requests
 * on its own thread per client: an integer lists drives, "st;" starts a streaming process on a
 * per-client port, "d;" sends a file or a whole folder, and anything else returns a folder
 * listing. Whole folders go file by file over connections accepted on port 8001.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Data.SQLite;
using System.Reflection;

namespace Untitled.Core.Classes
{
    class FileSenderClass
    {

        private Logger log = null;
        /// <summary>
        /// IP addresses that have opened a browsing session; created in StartWork, and entries are
        /// only added here, not removed.
        /// </summary>
        private Dictionary<String, Boolean> ConnectedClients = null;

        /// <summary>
        /// Client IP to serial, set only when a new device is registered after a password match.
        /// </summary>
        private Dictionary<String, String> DeviceSerials = new Dictionary<string, string>();
        /// <summary>
        /// One streaming process per client IP; starting a new stream kills the previous one.
        /// </summary>
        private Dictionary<String, Process> RunningStreamingServers = new Dictionary<string, Process>();
        /// <summary>
        /// Outcome of each address's last authentication; port 8000 connections from an address
        /// missing here or set false are closed. It is keyed by address, so any later connection
        /// from that address uses the same flag.
        /// </summary>
        private Dictionary<String, Boolean> IsClientAllowed = new Dictionary<string, Boolean>();
        /// <summary>
        /// Streaming port assigned to a client IP on its first stream and reused for its later
        /// streams.
        /// </summary>
        private Dictionary<String, Int32> PortsList = new Dictionary<string, int>();
        /// <summary>
        /// Offset for the next streaming port, added to 8080: the first client gets 8081, the
        /// second 8082.
        /// </summary>
        private int baseNumber = 1;


        public TcpListener ServerListener;
        public TcpListener tcp;
        public TcpListener TcpFolderTransfer;
        public TcpListener SecurityListener;


        private AuthenticationHandler authenticate;
        private UTF8Encoding utf8;

        /// <summary>
        /// Folder of the running assembly, where HTTPServer.jar is expected.
        /// </summary>
        private String AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public FileSenderClass(AuthenticationHandler auth)
        {

            authenticate = auth;
            // Loads the device map before any listener starts, so the authentication thread can
            // test dict_deviceStatuses.
            authenticate.ReadRegisteredDevicesStatus();

            //Create port 5050 as the listening port for security connections
            SecurityListener = new TcpListener(IPAddress.Any, 5050);

        }

        /// <summary>
        /// Creates the log, starts the listeners and two background threads, then returns.
        /// SocketConnection uses log and ConnectedClients, which are set here, so StartWork must
        /// run first; an exception before the threads start is logged and the remaining listeners
        /// stay stopped.
        /// </summary>
        public void StartWork()
        {

            try
            {

                //Initialize the log class here
                log = new Logger();
                log.WriteLog("ServerListener", "Starting Server");

                SecurityListener.Start();

                log.WriteLog("ServerListener", "Server Is Running");

                TcpFolderTransfer = new TcpListener(IPAddress.Any, 8001);

                //Using a custom port different from auth port
                ServerListener = new TcpListener(IPAddress.Any, 8002);
                tcp = new TcpListener(IPAddress.Any, 8000);
                
                tcp.Start();

                utf8 = new UTF8Encoding();

                TcpFolderTransfer.Start();

                ServerListener.Start();

                ConnectedClients = new Dictionary<string, bool>();

                // Authentication thread, serving one port 8002 connection at a time. The client
                // sends its serial, optionally followed by ';' and more text, and gets one line
                // back: "-4" when no admin password is set, otherwise the status from
                // getDeviceStatus.
                new Thread(() =>
                {
                    while (true)
                    {



                        Socket sock1 = ServerListener.AcceptSocket();
                        try
                        {
                        // With this 500 ms timeout, a client that sends nothing in time makes
                        // Receive throw; the error is logged and the socket closed in finally.
                        sock1.ReceiveTimeout = 500;
                        IPEndPoint ipEnd1 = (IPEndPoint)sock1.RemoteEndPoint;


                        log.WriteLog("ServerListener", "Received request from client:" + ipEnd1.Address.ToString() + " using Port: " + ipEnd1.Port.ToString());
                        log.WriteLog("ServerListener", "Authenticating Client");

                        Byte[] bytes = new Byte[1024];
                        Int32 recv = sock1.Receive(bytes);

                        String serialNumber = utf8.GetString(bytes, 0, recv);

                        // Only the text before the first ';' is used as the serial.
                        String deviceStatus = authenticate.getDeviceStatus(serialNumber.Split(';')[0]);

                        //Check if admin has been set
                        if (authenticate.getAdminPassword() == "-1")
                        {

                            //Send Admin not set
                            sock1.Send(utf8.GetBytes("-4\r\n"));

                        }
                        else
                        {

                            // The status is sent before acting on it, so the client knows whether
                            // a password connection is expected next.
                            sock1.Send(utf8.GetBytes(deviceStatus + "\r\n"));

                            // An allowed admin device is admitted at once, with no password.
                            if (deviceStatus == "-3")
                            {

                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), true);
                                else
                                    IsClientAllowed[ipEnd1.Address.ToString()] = true;

                            }
                            else if (deviceStatus == "-1")
                            {

                                // "-1" covers both unregistered serials and allowed non-admins:
                                // this connection is dropped and a second connection from the same
                                // address must carry the password.
                                sock1.Close();

                                sock1 = ServerListener.AcceptSocket();

                                // Connections from other addresses that arrive while waiting are
                                // closed unanswered, and this thread handles no one else until the
                                // expected address connects.
                                while (!((IPEndPoint)sock1.RemoteEndPoint).Address.Equals(ipEnd1.Address))
                                {

                                    sock1.Close();
                                    sock1 = ServerListener.AcceptSocket();

                                }

                                // Each Receive of up to 100 bytes is checked as one complete
                                // password.
                                bytes = new Byte[100];

                                try
                                {

                                    while ((recv = sock1.Receive(bytes)) > 0)
                                    {

                                        //Send authentication
                                        String password = utf8.GetString(bytes, 0, recv);

                                        // Admin password is tried first, then user password. An
                                        // admin match registers the serial with Allowed 1 and
                                        // IsAdmin 1, a user match with IsAdmin 0; a serial already
                                        // in the map is not registered again, so its stored flags
                                        // stay unchanged.
                                        if (PasswordHash.Verify(password, authenticate.getAdminPassword()))
                                        {

                                            try
                                            {

                                                //Check if we unban, or we are registering a new client
                                                if (!authenticate.dict_deviceStatuses.ContainsKey(serialNumber.Split(';')[0]))
                                                {

                                                    authenticate.RegisterDevice(serialNumber.Split(';')[0], 1, 1);

                                                    authenticate.ReadRegisteredDevicesStatus();
                                                    DeviceSerials[ipEnd1.Address.ToString()] = serialNumber.Split(';')[0];

                                                }

                                                sock1.Send(utf8.GetBytes("true\r\n"));

                                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                                // The reply is sent and one second passes before the
                                                // disconnect; the finally below still closes the
                                                // socket.
                                                sock1.Disconnect(true);

                                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), true);
                                                else
                                                    IsClientAllowed[ipEnd1.Address.ToString()] = true;

                                                // Leaves the password loop after a successful login;
                                                // the address is already marked allowed.
                                                break;

                                            }
                                            catch (Exception ex)
                                            {

                                                log.WriteLog("AUTHENTICATION ERROR", ex.Message);
                                                break;

                                            }

                                        }
                                        else if (PasswordHash.Verify(password, authenticate.getUserPassword()))
                                        {

                                            //You are logging in as a user, without admin power.

                                            try
                                            {

                                                //Check if we unban, or we are registering a new client
                                                if (!authenticate.dict_deviceStatuses.ContainsKey(serialNumber.Split(';')[0]))
                                                {

                                                    authenticate.RegisterDevice(serialNumber.Split(';')[0], 1, 0);

                                                    authenticate.ReadRegisteredDevicesStatus();

                                                    DeviceSerials[ipEnd1.Address.ToString()] = serialNumber.Split(';')[0];

                                                }
                                                
                                                sock1.Send(utf8.GetBytes("true\r\n"));

                                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                                sock1.Disconnect(true);

                                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), true);
                                                else
                                                    IsClientAllowed[ipEnd1.Address.ToString()] = true;
                                                


                                                break;

                                            }
                                            catch (Exception ex)
                                            {

                                                log.WriteLog("AUTHENTICATION ERROR", ex.Message);
                                                break;

                                            }

                                        }
                                        else
                                        {


                                            try
                                            {

                                                // A wrong password marks the address not allowed and
                                                // answers "false", but the loop keeps reading, so
                                                // the client may retry on the same connection.
                                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), false);
                                                else
                                                    IsClientAllowed[ipEnd1.Address.ToString()] = false;

                                                sock1.Send(utf8.GetBytes("false\r\n"));

                                            }
                                            catch (Exception ex)
                                            {

                                                log.WriteLog("AUTHENTICATION ERROR", ex.Message);
                                                continue;

                                            }

                                        }

                                    }

                                }
                                catch (Exception ex)
                                {
                                    log.WriteLog("AUTHENTICATION ERROR", ex.Message);
                                }

                            }
                            else if (deviceStatus == "-2")
                            {

                                // "-2", a serial stored with Allowed 0, is refused without a
                                // password prompt.
                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), false);
                                else
                                    IsClientAllowed[ipEnd1.Address.ToString()] = false;

                                sock1.Send(utf8.GetBytes("false\r\n"));

                            }

                        }
                        }
                        catch (Exception ex)
                        {

                            log.WriteLog("AUTHENTICATION ERROR", ex.Message);

                        }
                        finally
                        {

                            // Closes whichever socket sock1 refers to last, which after the "-1"
                            // branch is the password connection.
                            sock1.Close();

                        }

                    }

                }).Start();

                // Gate thread for port 8000. SocketConnection starts its own thread, so this loop
                // returns to accepting at once.
                new Thread(() =>
                {

                    while (true)
                    {
                        
                        try
                        {

                            Socket socket = tcp.AcceptSocket();
                            IPEndPoint ipEnd = (IPEndPoint)socket.RemoteEndPoint;

                            // Admission depends only on the remote IP address as recorded by the
                            // authentication thread.
                            if (IsClientAllowed.ContainsKey(ipEnd.Address.ToString()))
                            {

                                if (IsClientAllowed[ipEnd.Address.ToString()])
                                    SocketConnection(socket, ipEnd.Address.ToString());
                                else
                                    socket.Close();
                            }
                            else
                                socket.Close();

                        }
                        catch (Exception)
                        {
                        }

                    }

                }).Start();


            }
            catch (Exception ex)
            {

                log.WriteLog("ERROR", ex.Message);

            }

        }

        /// <summary>
        /// Serves one client's requests until an exception ends the loop, then closes the socket.
        /// Each Receive of up to 2048 bytes is treated as one whole request. A peer close gives an
        /// empty request, which reaches the folder-listing branch, where ReadLine returns null and
        /// EnumerateDirectories throws, ending the session.
        /// </summary>
        private void SocketConnection(Socket ClientSocket, String ClientIPAddress)
        {

            new Thread(() =>
            {

                try
                {

                    if (!ConnectedClients.ContainsKey(ClientIPAddress))
                        ConnectedClients.Add(ClientIPAddress, true);

                    log.WriteLog("NewSession", "Client: " + ClientIPAddress + " opened new session, file Browsing Started.");

                    //This loop is used to browse the files. As long as the socket is connected,
                    //there will be requests to get directories
                    try
                    {
                        while (true)
                        {

                            StringBuilder builder = new StringBuilder();
                            List<String> folders = new List<string>();

                            Byte[] request = new Byte[2048];
                            Int32 received = ClientSocket.Receive(request);

                            String str = utf8.GetString(request, 0, received);

                            log.WriteLog("ClientRequest", "Received client request. Request is: " + str);


                            int partitionRequest;
                            // Any text that parses as an integer, whatever its value, gets the
                            // list of ready drives.
                            if (Int32.TryParse(str, out partitionRequest))
                            {

                                log.WriteLog("BrowsingMyComputer", "Getting available HDD partitions");

                                builder = new StringBuilder();

                                foreach (DriveInfo dr in DriveInfo.GetDrives())
                                {

                                    if (dr.IsReady)
                                    {

                                        builder.AppendLine(dr.RootDirectory.FullName);

                                    }


                                }

                                // The root paths are sent twice, each list closed by a "-" line,
                                // in the same two-part shape as the folder listing below.
                                builder.AppendLine("-");

                                foreach (DriveInfo dr in DriveInfo.GetDrives())
                                {

                                    if (dr.IsReady)
                                    {

                                        builder.AppendLine(dr.RootDirectory.FullName);

                                    }

                                }

                                builder.AppendLine("-");

                                Byte[] partitions = utf8.GetBytes(builder.ToString());
                                log.WriteLog("SendingPartitionList", "Sending available HDD partitions");
                                ClientSocket.Send(partitions);
                                log.WriteLog("SendingPartitionsList", "Sending complete");

                            }
                            else
                            {

                                int portNumber = 0;

                                //Send file to play it in android
                                if (str.StartsWith("st;"))
                                {

                                    // A client's first stream takes port 8080 plus baseNumber and
                                    // advances baseNumber; later streams from the same client
                                    // reuse that port.
                                    try
                                    {

                                        // The path for the jar is the text after "st;" with every
                                        // CR and LF removed.
                                        String url = str.Substring(3);
                                        url = url.Replace("\n", "");
                                        url = url.Replace("\r", "");

                                        //Create a web server url and play it on android
                                        if (!PortsList.ContainsKey(ClientIPAddress))
                                            PortsList.Add(ClientIPAddress, portNumber = 8080 + baseNumber++);
                                        else
                                            portNumber = PortsList[ClientIPAddress];

                                        log.WriteLog("StreamingMedia", "Streaming to: " + ClientIPAddress + " on port: " + portNumber + " File: " + url);

                                        // The jar gets the file path and port as its arguments; a
                                        // null result is answered with "Java not installed", and
                                        // the loop waits for the next request.
                                        Process streamingServer = Java.RunJar(Path.Combine(AssemblyLocation, "HTTPServer.jar"), new string[] { url, portNumber.ToString() });

                                        if (streamingServer == null)
                                        {

                                            ClientSocket.Send(Encoding.UTF8.GetBytes("Java not installed\r\n"));
                                            log.WriteLog("StreamingMedia", "Failed to stream. Reason: Java not installed");
                                            continue;

                                        }

                                        if (!RunningStreamingServers.ContainsKey(ClientIPAddress))
                                            RunningStreamingServers.Add(ClientIPAddress, streamingServer);
                                        else
                                        {

                                            RunningStreamingServers[ClientIPAddress].Kill();
                                            RunningStreamingServers.Remove(ClientIPAddress);
                                            RunningStreamingServers.Add(ClientIPAddress, streamingServer);

                                        }

                                        streamingServer.Start();

                                        // A successful start is answered with "1" and then the
                                        // port, each on its own line.
                                        ClientSocket.Send(Encoding.UTF8.GetBytes("1\r\n" + portNumber + "\r\n"));

                                    }
                                    catch (Exception ex)
                                    {

                                        // Errors in the streaming branch go to 1.txt beside the
                                        // log file, replacing its previous content, and the client
                                        // gets "Error playing media".
                                        using (StreamWriter f = new StreamWriter(Path.Combine(Path.GetDirectoryName(log.Path_LogFile), "1.txt")))
                                            f.WriteLine(ex.ToString());

                                        ClientSocket.Send(Encoding.UTF8.GetBytes("Error playing media\r\n"));


                                    }

                                }
                                else if (str.StartsWith("d;"))
                                {

                                    //Request to send a directory
                                    if (Directory.Exists(str.Substring(2)))
                                    {

                                        log.WriteLog("FolderSending", "Collecting folder information for: " + str.Replace("d;", ""));

                                        // "1;" announces a folder transfer; the other branch
                                        // answers "0;" for a single file.
                                        ClientSocket.Send(utf8.GetBytes("1;"));

                                        // Every file in the folder and all its subfolders is
                                        // collected first, so the total count can go in each
                                        // file's header.
                                        List<String> directory = Directory.EnumerateFiles(str.Substring(2), "*.*", SearchOption.AllDirectories).ToList();

                                        log.WriteLog("FolderSending", "In: " + str.Replace("d;", "") + " found: " + directory.Count + " file(s)");

                                        foreach (String filePath in directory)
                                        {

                                            // Each file needs its own port 8001 connection; this
                                            // blocks until the next one is accepted.
                                            Socket fileSocket = TcpFolderTransfer.AcceptSocket();

                                            log.WriteLog("FolderSending", "Sending file: " + filePath);

                                            using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                            {

                                                FileInfo fileInfo = new FileInfo(filePath);
                                                Int64 fileSize = fileInfo.Length;

                                                String folderName = fileInfo.Directory.Name;

                                                log.WriteLog("FolderSending", "File Information: " + fileInfo.Name + ":" + fileInfo.Directory.Name + ":" + fileSize);

                                                // The label is the file's folder name when the
                                                // request ends with it, else parent and folder. For
                                                // "d;C:\Music": C:\Music\a.mp3 gives "Music",
                                                // C:\Music\Rock\b.mp3 gives "Music\Rock", and
                                                // C:\Music\Rock\Live\c.mp3 gives "Rock\Live".
                                                if (!str.EndsWith(folderName))
                                                    folderName = Path.Combine(fileInfo.Directory.Parent.Name, fileInfo.Directory.Name);

                                                // The label and the name;length;count line are sent
                                                // as two writes, with a 10 ms pause between them and
                                                // one second before the content.
                                                fileSocket.Send(Encoding.UTF8.GetBytes(folderName + ";\r\n"));
                                                Thread.Sleep(TimeSpan.FromMilliseconds(10));

                                                String fileInformation = fileInfo.Name + ";" + fileInfo.Length + ";" +
                                                    directory.Count + ";\r\n";

                                                fileSocket.Send(Encoding.UTF8.GetBytes(fileInformation));

                                                log.WriteLog("FolderSending", "Sent file information to Android");
                                                log.WriteLog("FolderSending", "Sending file to Android");
                                                Thread.Sleep(TimeSpan.FromSeconds(1));


                                                // The stream owns the socket, so disposing it after
                                                // the copy closes the per-file connection.
                                                using (NetworkStream stream = new NetworkStream(fileSocket, true))
                                                    file.CopyTo(stream);

                                            }

                                        }

                                        log.WriteLog("FolderSending", "Finished sending folder");

                                        continue;

                                    }
                                    else
                                    {

                                        // Single file: "0;" and then "name;length;" go over the
                                        // browsing socket, and after one second the raw content
                                        // follows on that same socket.
                                        ClientSocket.Send(utf8.GetBytes("0;"));
                                        log.WriteLog("FileSending", "Android requested file: " + str.Replace("d;", ""));

                                        //Send file in the current client request
                                        FileInfo info = new FileInfo(str.Replace("d;", ""));

                                        ClientSocket.Send(utf8.GetBytes(info.Name + ";" + info.Length.ToString() + ";"));

                                        Int64 fileSize = info.Length;
                                        log.WriteLog("FileSending", "File information: " + info.Name + ":" + fileSize);

                                        Thread.Sleep(1000);

                                        using (FileStream file = new FileStream(str.Replace("d;", ""), FileMode.Open, FileAccess.Read, FileShare.Read))
                                        {

                                            file.CopyTo(new NetworkStream(ClientSocket));

                                        }

                                        log.WriteLog("FileSending", "File Sent");

                                        // After the content the socket is disconnected, so the
                                        // next Receive fails and the session ends after a single
                                        // file.
                                        ClientSocket.Disconnect(true);

                                        continue;

                                    }

                                }

                                else
                                {

                                    // Any other request is a folder path: subfolders come from its
                                    // first line, files from the whole request trimmed.
                                    StringReader st = new StringReader(str.Replace("d;", ""));

                                    folders = Directory.EnumerateDirectories(st.ReadLine()).ToList();
                                    List<String> files = Directory.EnumerateFiles(str.Trim()).ToList();

                                    // Reply: full paths of non-hidden subfolders and of all files,
                                    // then "-", then the same entries by name with folders ending
                                    // in "\", then a final "-" line. Hidden folders are skipped
                                    // but hidden files are not.
                                    builder = new StringBuilder();

                                    foreach (String folder in folders)
                                    {

                                        DirectoryInfo folderInfo = new DirectoryInfo(folder);

                                        if ((folderInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                                            builder.AppendLine(folder);

                                    }
                                    foreach (String file in files)
                                    {

                                        builder.AppendLine(file);

                                    }

                                    builder.Append("-");

                                    foreach (String folder in folders)
                                    {

                                        DirectoryInfo folderInfo = new DirectoryInfo(folder);

                                        if ((folderInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                                            builder.AppendLine(folderInfo.Name + "\\");

                                    }
                                    foreach (String file in files)
                                    {

                                        builder.AppendLine(new FileInfo(file).Name);

                                    }

                                    builder.AppendLine("-");

                                    Byte[] directoryMap = Encoding.UTF8.GetBytes(builder.ToString());
                                    ClientSocket.Send(directoryMap);

                                    log.WriteLog("FileBrowsing", "Directory Map sent");

                                }

                            }

                        }
                    }
                    catch (Exception ex)
                    {

                        // Any request error ends this client's loop; the outer finally closes the
                        // socket.
                        log.WriteLog("----ERROR----", "Error Message: " + ex.Message);

                    }


                }
                catch (Exception ex)
                {
                    log.WriteLog("Main Loop Error", ex.Message);
                }
                finally
                {
                    ClientSocket.Close();
                }

            }).Start();


        }

        /// <summary>
        /// Determine whether the current user has read access to an operating
        /// system folder.
        /// </summary>
        /// <param name="path">The folder's path.</param>
        /// <returns>True if the current user has read access; otherwise, false.</returns>
        public static bool CanRead(string path)
        {

            bool readAllow = false;
            bool readDeny = false;

            // The result covers every explicit and inherited rule on the folder, whatever identity
            // it names: true only when some Allow rule covers all Read bits and no Deny rule does.
            DirectorySecurity accessControlList = Directory.GetAccessControl(path);

            if (accessControlList == null)
                return false;


            AuthorizationRuleCollection accessRules = accessControlList.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            
            if (accessRules == null)
                return false;

            foreach (FileSystemAccessRule rule in accessRules)
            {

                // FileSystemRights.Read combines several bits, so a rule holding only some of them
                // is skipped.
                if ((FileSystemRights.Read & rule.FileSystemRights) != FileSystemRights.Read)
                    continue;

                if (rule.AccessControlType == AccessControlType.Allow)
                {
                    readAllow = true;
                }
                else if (rule.AccessControlType == AccessControlType.Deny)
                {
                    readDeny = true;
                }

            }

            return readAllow && !readDeny;

        }

    }
}
