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
        private Dictionary<String, Boolean> ConnectedClients = null;

        private Dictionary<String, String> DeviceSerials = new Dictionary<string, string>();
        private Dictionary<String, Process> RunningStreamingServers = new Dictionary<string, Process>();
        private Dictionary<String, Boolean> IsClientAllowed = new Dictionary<string, Boolean>();
        private Dictionary<String, Int32> PortsList = new Dictionary<string, int>();
        private int baseNumber = 1;


        public TcpListener ServerListener;
        public TcpListener tcp;
        public TcpListener TcpFolderTransfer;
        public TcpListener SecurityListener;


        private AuthenticationHandler authenticate;
        private UTF8Encoding ascii;

        private String AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public FileSenderClass(AuthenticationHandler auth)
        {

            authenticate = auth;
            authenticate.ReadRegisteredDevicesStatus();

            //Create port 5050 as the listening port for security connections
            SecurityListener = new TcpListener(IPAddress.Any, 5050);

        }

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

                ascii = new UTF8Encoding();

                TcpFolderTransfer.Start();

                ServerListener.Start();

                ConnectedClients = new Dictionary<string, bool>();

                new Thread(() =>
                {
                    while (true)
                    {



                        Socket sock1 = ServerListener.AcceptSocket();
                        try
                        {
                        sock1.ReceiveTimeout = 500;
                        IPEndPoint ipEnd1 = (IPEndPoint)sock1.RemoteEndPoint;


                        log.WriteLog("ServerListener", "Received request from client:" + ipEnd1.Address.ToString() + " using Port: " + ipEnd1.Port.ToString());
                        log.WriteLog("ServerListener", "Authenticating Client");

                        Byte[] bytes = new Byte[1024];
                        Int32 recv = sock1.Receive(bytes);

                        String serialNumber = ascii.GetString(bytes, 0, recv);

                        String isallowed = authenticate.getDeviceStatus(serialNumber.Split(';')[0]);

                        //Check if admin has been set
                        if (authenticate.getAdminPassword() == "-1")
                        {

                            //Send Admin not set
                            sock1.Send(ascii.GetBytes("-4\r\n"));

                        }
                        else
                        {

                            sock1.Send(ascii.GetBytes(isallowed + "\r\n"));

                            if (isallowed == "-3")
                            {

                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), true);
                                else
                                    IsClientAllowed[ipEnd1.Address.ToString()] = true;

                            }
                            else if (isallowed == "-1")
                            {

                                sock1.Close();

                                sock1 = ServerListener.AcceptSocket();

                                while (!((IPEndPoint)sock1.RemoteEndPoint).Address.Equals(ipEnd1.Address))
                                {

                                    sock1.Close();
                                    sock1 = ServerListener.AcceptSocket();

                                }

                                bytes = new Byte[100];

                                try
                                {

                                    while ((recv = sock1.Receive(bytes)) > 0)
                                    {

                                        //Send authentication
                                        String password = ascii.GetString(bytes, 0, recv);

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

                                                sock1.Send(ascii.GetBytes("true\r\n"));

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
                                                
                                                sock1.Send(ascii.GetBytes("true\r\n"));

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

                                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), false);
                                                else
                                                    IsClientAllowed[ipEnd1.Address.ToString()] = false;

                                                sock1.Send(ascii.GetBytes("false\r\n"));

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
                            else if (isallowed == "-2")
                            {

                                if (!IsClientAllowed.ContainsKey(ipEnd1.Address.ToString()))
                                    IsClientAllowed.Add(ipEnd1.Address.ToString(), false);
                                else
                                    IsClientAllowed[ipEnd1.Address.ToString()] = false;

                                sock1.Send(ascii.GetBytes("false\r\n"));

                            }

                        }
                        }
                        catch (Exception ex)
                        {

                            log.WriteLog("AUTHENTICATION ERROR", ex.Message);

                        }
                        finally
                        {

                            sock1.Close();

                        }

                    }

                }).Start();

                new Thread(() =>
                {

                    while (true)
                    {
                        
                        try
                        {

                            Socket socket = tcp.AcceptSocket();
                            IPEndPoint ipEnd = (IPEndPoint)socket.RemoteEndPoint;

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

                String error = ex.Message;

                log.WriteLog("ERROR", error);

            }

        }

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
                            List<String> list = new List<string>();

                            Byte[] fileName = new Byte[2048];
                            Int32 value = ClientSocket.Receive(fileName);

                            String str = ascii.GetString(fileName, 0, value);

                            log.WriteLog("ClientRequest", "Received client request. Request is: " + str);


                            int partitionRequest;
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

                                builder.AppendLine("-");

                                foreach (DriveInfo dr in DriveInfo.GetDrives())
                                {

                                    if (dr.IsReady)
                                    {

                                        builder.AppendLine(dr.RootDirectory.FullName);

                                    }

                                }

                                builder.AppendLine("-");

                                Byte[] buffer1 = ascii.GetBytes(builder.ToString());
                                log.WriteLog("SendingPartitionList", "Sending available HDD partitions");
                                ClientSocket.Send(buffer1);
                                log.WriteLog("SendingPartitionsList", "Sending complete");

                            }
                            else
                            {

                                int portNumber = 0;

                                //Send file to play it in android
                                if (str.StartsWith("st;"))
                                {

                                    try
                                    {

                                        String url = str.Substring(3);
                                        url = url.Replace("\n", "");
                                        url = url.Replace("\r", "");

                                        //Create a web server url and play it on android
                                        if (!PortsList.ContainsKey(ClientIPAddress))
                                            PortsList.Add(ClientIPAddress, portNumber = 8080 + baseNumber++);
                                        else
                                            portNumber = PortsList[ClientIPAddress];

                                        log.WriteLog("StreamingMedia", "Streaming to: " + ClientIPAddress + " on port: " + portNumber + " File: " + url);

                                        Process js = Java.RunJar(Path.Combine(AssemblyLocation, "HTTPServer.jar"), new string[] { url, portNumber.ToString() });

                                        if (js == null)
                                        {

                                            ClientSocket.Send(Encoding.UTF8.GetBytes("Java not installed\r\n"));
                                            log.WriteLog("StreamingMedia", "Failed to stream. Reason: Java not installed");
                                            continue;

                                        }

                                        if (!RunningStreamingServers.ContainsKey(ClientIPAddress))
                                            RunningStreamingServers.Add(ClientIPAddress, js);
                                        else
                                        {

                                            RunningStreamingServers[ClientIPAddress].Kill();
                                            RunningStreamingServers.Remove(ClientIPAddress);
                                            RunningStreamingServers.Add(ClientIPAddress, js);

                                        }

                                        js.Start();

                                        ClientSocket.Send(Encoding.UTF8.GetBytes("1\r\n" + portNumber + "\r\n"));

                                    }
                                    catch (Exception ex)
                                    {

                                        StreamWriter f = new StreamWriter(Path.Combine(Path.GetDirectoryName(log.Path_LogFile), "1.txt"));

                                        try
                                        {

                                            f.WriteLine(ex.ToString());

                                        }
                                        finally
                                        {

                                            if (f != null)
                                                f.Dispose();

                                        }

                                        ClientSocket.Send(Encoding.UTF8.GetBytes("Error playing media\r\n"));


                                    }

                                }
                                else if (str.StartsWith("d;"))
                                {

                                    //Request to send a directory
                                    if (Directory.Exists(str.Substring(2)))
                                    {

                                        log.WriteLog("FolderSending", "Collecting folder information for: " + str.Replace("d;", ""));

                                        ClientSocket.Send(ascii.GetBytes("1;"));

                                        List<String> directory = Directory.EnumerateFiles(str.Substring(2), "*.*", SearchOption.AllDirectories).ToList();

                                        log.WriteLog("FolderSending", "In: " + str.Replace("d;", "") + " found: " + directory.Count + " file(s)");

                                        foreach (String ss in directory)
                                        {

                                            Socket ae = TcpFolderTransfer.AcceptSocket();

                                            log.WriteLog("FolderSending", "Sending file: " + ss);

                                            using (FileStream file1 = new FileStream(ss, FileMode.Open, FileAccess.Read, FileShare.Read))
                                            {

                                                FileInfo fileInfo = new FileInfo(ss);
                                                Int64 fileSize = new FileInfo(ss).Length;

                                                String folderna = fileInfo.Directory.Name;

                                                log.WriteLog("FolderSending", "File Information: " + fileInfo.Name + ":" + fileInfo.Directory.Name + ":" + fileSize);

                                                if (!str.EndsWith(folderna))
                                                    folderna = Path.Combine(new DirectoryInfo(fileInfo.Directory.FullName).Parent.Name, fileInfo.Directory.Name);

                                                ae.Send(System.Text.Encoding.UTF8.GetBytes(folderna + ";\r\n"));
                                                Thread.Sleep(TimeSpan.FromMilliseconds(10));

                                                String fileInformation = fileInfo.Name + ";" + fileInfo.Length + ";" +
                                                    directory.Count + ";\r\n";

                                                ae.Send(System.Text.Encoding.UTF8.GetBytes(fileInformation));

                                                log.WriteLog("FolderSending", "Sent file information to Android");
                                                log.WriteLog("FolderSending", "Sending file to Android");
                                                Thread.Sleep(TimeSpan.FromSeconds(1));


                                                using (NetworkStream stream = new NetworkStream(ae, true))
                                                    file1.CopyTo(stream);

                                            }

                                        }

                                        log.WriteLog("FolderSending", "Finished sending folder");

                                        continue;

                                    }
                                    else
                                    {

                                        ClientSocket.Send(ascii.GetBytes("0;"));
                                        log.WriteLog("FileSending", "Android requested file: " + str.Replace("d;", ""));

                                        //Send file in the current client request
                                        FileInfo info = new FileInfo(str.Replace("d;", ""));

                                        ClientSocket.Send(ascii.GetBytes(info.Name + ";" + info.Length.ToString() + ";"));

                                        Int64 fileSize = new FileInfo(str.Replace("d;", "")).Length;
                                        log.WriteLog("FileSending", "File information: " + info.Name + ":" + fileSize);

                                        Thread.Sleep(1000);

                                        using (FileStream file1 = new FileStream(str.Replace("d;", ""), FileMode.Open, FileAccess.Read, FileShare.Read))
                                        {

                                            file1.CopyTo(new NetworkStream(ClientSocket));

                                        }

                                        log.WriteLog("FileSending", "File Sent");

                                        ClientSocket.Disconnect(true);

                                        continue;

                                    }

                                }

                                else
                                {

                                    StringReader st = new StringReader(str.Replace("d;", ""));

                                    list = Directory.EnumerateDirectories(st.ReadLine()).ToList();
                                    List<String> list1 = Directory.EnumerateFiles(str.Trim()).ToList();

                                    builder = new StringBuilder();

                                    foreach (String dr in list)
                                    {

                                        DirectoryInfo dr1 = new DirectoryInfo(dr);

                                        if ((dr1.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                                            builder.AppendLine(dr);

                                    }
                                    foreach (String dr in list1)
                                    {

                                        builder.AppendLine(dr);

                                    }

                                    builder.Append("-");

                                    foreach (String dr in list)
                                    {

                                        DirectoryInfo dr1 = new DirectoryInfo(dr);

                                        if ((dr1.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                                            builder.AppendLine(new DirectoryInfo(dr).Name + "\\");

                                    }
                                    foreach (String dr in list1)
                                    {

                                        builder.AppendLine(new FileInfo(dr).Name);

                                    }

                                    builder.AppendLine("-");

                                    Byte[] buf2 = Encoding.UTF8.GetBytes(builder.ToString());
                                    ClientSocket.Send(buf2);

                                    log.WriteLog("FileBrowsing", "Directory Map sent");

                                }

                            }

                        }
                    }
                    catch (Exception ex)
                    {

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

            DirectorySecurity accessControlList = Directory.GetAccessControl(path);

            if (accessControlList == null)
                return false;


            AuthorizationRuleCollection accessRules = accessControlList.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            
            if (accessRules == null)
                return false;

            foreach (FileSystemAccessRule rule in accessRules)
            {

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
