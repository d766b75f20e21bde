/*
 * Keeps a SQLite database of registered devices and of admin and user passwords under the common
 * application data folder, and answers device-status and password queries from it. The constructor
 * creates the folder and, on first run, the database file and its three tables, then leaves one
 * connection open for all later calls through a shared command object. ReadRegisteredDevicesStatus
 * loads the device table into dict_deviceStatuses and AdminDeviceSerial. isDeviceAllowed and
 * DisconnectDevice work only on that cached map, so it must be loaded first and reloaded after
 * RegisterDevice or UnregisterDevice before the map matches the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SQLite;


namespace Untitled
{
    class AuthenticationHandler
    {
        /// <summary>
        /// The one connection every method uses; the constructor opens it and nothing in this class
        /// closes it, and the getters rebuild it only when the field is null.
        /// </summary>
        private SQLiteConnection sql = null;
        /// <summary>
        /// Shared command: each method overwrites CommandText and clears Parameters before use, so
        /// nothing bound for one query carries into the next.
        /// </summary>
        private SQLiteCommand com = null;
        private SQLiteDataReader reader = null;

        /// <summary>
        /// Serial number mapped to its Allowed flag, built by ReadRegisteredDevicesStatus; it stays
        /// null until that method runs, and isDeviceAllowed and DisconnectDevice dereference it
        /// directly.
        /// </summary>
        public Dictionary<String, Boolean> dict_deviceStatuses = null;

        /// <summary>
        /// False only when creating the data folder threw; the constructor still goes on to create
        /// and open the database in that folder.
        /// </summary>
        public Boolean DataFolderExist { get; set; }

        public String Path_DataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Sync Manager");
            }
        }

        /// <summary>
        /// Serial of the last row with IsAdmin 1 seen by ReadRegisteredDevicesStatus; each reload
        /// resets it to "-1", so it stays "-1" when no admin row exists.
        /// </summary>
        public String AdminDeviceSerial = "-1";

        public String AdminIPAddress = String.Empty;

        private String DatabaseName = "dsync.s3db";

        public AuthenticationHandler()
        {

            //First step, create the data folder if it doesn't exist.
            if (!Directory.Exists(Path_DataFolder))
            {

                try
                {

                    //Create folder
                    Directory.CreateDirectory(Path_DataFolder);
                    DataFolderExist = true;

                }
                catch (IOException)
                {
                    DataFolderExist = false;
                }
                catch (Exception)
                {
                    DataFolderExist = false;
                }

            }
            else
                DataFolderExist = true;

            //Create our sqlite database
            sql = new SQLiteConnection();

            sql.ConnectionString = new SQLiteConnectionStringBuilder()
            {

                DataSource = Path.Combine(Path_DataFolder, DatabaseName),
                Version = 3,

            }.ConnectionString;

            com = new SQLiteCommand(sql);

            // Tables are created only together with a new file, so an existing file is used as it
            // is, without checking which tables it holds.
            if (!File.Exists(Path.Combine(Path_DataFolder, DatabaseName)))
            {

                SQLiteConnection.CreateFile(Path.Combine(Path_DataFolder, DatabaseName));

                //Open database, and create tables
                sql.Open();

                //Create device status table
                com.CommandText = "create table tbDeviceStatus (_id integer primary key not null, SerialNumber varchar2(30), IsAdmin Integer(1), Allowed Integer(1), DateRegistered varchar2(100), DataSent varchar2(100), DataReceived varchar2(100), LastConnected varchar2(100))";
                com.ExecuteNonQuery();

                //Create Admin table
                com.CommandText = "create table tbAdmin (_id integer, MasterPassword varchar2(10))";
                com.ExecuteNonQuery();

                //Create User table
                com.CommandText = "create table tbUser (_id integer, UserPassword varchar2(10))";
                com.ExecuteNonQuery();

            }

            // On first run the connection is already open from creating the tables, so this opens
            // it only in the other case, and each constructor call opens it once.
            if (sql.State != ConnectionState.Open)
            {
                //Open database
                sql.Open();
            }

        }






        /// <summary>
        /// Returns the device status:
        /// -1 If device is not registered or is not an administrator
        /// -2 If device is not allowed
        /// -3 If device is an allowed administrator
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        public String getDeviceStatus(String SerialNumber)
        {

            // Lazy rebuild, repeated in the password getters: a new connection and command are
            // made only if sql is null, without the Version setting the constructor uses.
            if (sql == null)
            {
                sql = new SQLiteConnection();

                SQLiteConnectionStringBuilder str = new SQLiteConnectionStringBuilder()
                {

                    DataSource = Path.Combine(Path_DataFolder, DatabaseName),

                };

                sql.ConnectionString = str.ConnectionString;

                com = new SQLiteCommand(sql);
                sql.Open();

            }
            
            // Parameters are cleared before binding and again right after ExecuteReader, so the
            // serial does not stay bound on the shared command.
            com.CommandText = "select Allowed, IsAdmin from tbDeviceStatus where SerialNumber = @SerialNumber";
            com.Parameters.Clear();
            com.Parameters.AddWithValue("@SerialNumber", SerialNumber);
            SQLiteDataReader reader = com.ExecuteReader();
            com.Parameters.Clear();

            if (reader.Read())
            {

                // Only the first matching row is read. Allowed 0 gives "-2"; Allowed 1 with
                // IsAdmin 1 gives "-3", so a row (1, 1) is an allowed admin; Allowed 1 with
                // IsAdmin 0 gives "-1", the same code as an unknown serial.
                switch (reader.GetValue(0).ToString())
                {
                    case "0":
                        reader.Close();
                        return "-2";
                        
                    case "1":
                        if (reader.GetValue(1).ToString() == "1")
                        {
                            reader.Close();
                            return "-3";

                        }
                        else
                        {

                            reader.Close();
                            return "-1";

                        }

                }

            }
            else
            {

                reader.Close();
                return "-1";

            }

            // Reached when Allowed is neither 0 nor 1, for example NULL, which also yields "-1".
            reader.Close();
            return "-1";
        }

        /// <summary>
        /// Reads the registered devices, and fills the Dictionary
        /// with Serial and the associated status.
        /// </summary>
        public void ReadRegisteredDevicesStatus()
        {

            com.CommandText = "select SerialNumber, Allowed, IsAdmin from tbDeviceStatus";
            reader = com.ExecuteReader();

            // A new map is built on every call, so entries removed by DisconnectDevice reappear on
            // the next reload.
            dict_deviceStatuses = new Dictionary<string, bool>();
            AdminDeviceSerial = "-1";

            // For a serial stored in several rows only the first row's Allowed flag is kept;
            // GetString and GetInt32 throw on a NULL column.
            while (reader.Read())
            {

                //Add the serial number as the key, and flag as the value. 1 if Allowed, 0 if not.
                if (!dict_deviceStatuses.ContainsKey(reader.GetString(0)))
                    dict_deviceStatuses.Add(reader.GetString(0), reader.GetInt32(1) == 1);

                // Each admin row overwrites the previous value, so with several admin rows the
                // last one read wins.
                if (reader.GetInt32(2) == 1)
                    AdminDeviceSerial = reader.GetString(0);

            }

            reader.Close();

        }

        /// <summary>
        /// Allows or disallows the device to connect and save the device in the database
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <param name="AllowFlag"></param>
        /// <param name="isAdmin"></param>
        public void RegisterDevice(String SerialNumber, Int32 AllowFlag, Int32 isAdmin = 0)
        {

            // The two integers go into the SQL text directly, while serial and date are bound as
            // parameters. Nothing checks for an existing row, so registering a serial twice adds a
            // second row. The date uses the current culture's long date format, and DataSent,
            // DataReceived and LastConnected stay NULL.
            com.CommandText = "insert into tbDeviceStatus (SerialNumber, IsAdmin, Allowed, DateRegistered) values (@SerialNumber, " + isAdmin + ", " + AllowFlag + ", @DateRegistered);";
            com.Parameters.Clear();
            com.Parameters.AddWithValue("@SerialNumber", SerialNumber);
            com.Parameters.AddWithValue("@DateRegistered", DateTime.Now.ToLongDateString());
            com.ExecuteNonQuery();
            com.Parameters.Clear();

        }

        /// <summary>
        /// Unregisters a device from the database
        /// </summary>
        /// <param name="SerialNumber"></param>
        public void UnregisterDevice(String SerialNumber)
        {

            // Removes every row with that serial but leaves dict_deviceStatuses unchanged until
            // ReadRegisteredDevicesStatus runs again.
            com.CommandText = "delete from tbDeviceStatus where SerialNumber = @SerialNumber";
            com.Parameters.Clear();
            com.Parameters.AddWithValue("@SerialNumber", SerialNumber);
            com.ExecuteNonQuery();
            com.Parameters.Clear();

        }

        /// <summary>
        /// Disconnects the device by removing it from the connected list
        /// </summary>
        /// <param name="SerialNumber"></param>
        public void DisconnectDevice(String SerialNumber)
        {

            //First, check if device is in the list, if it is remove it

            if (dict_deviceStatuses.ContainsKey(SerialNumber))
                dict_deviceStatuses.Remove(SerialNumber);

        }

        /// <summary>
        /// Determines if the Device is allowed or not
        /// </summary>
        /// <returns></returns>
        public Boolean isDeviceAllowed(String SerialNumber)
        {

            // Reads only the cached map: false both for an unknown serial and for one stored with
            // Allowed 0.
            return (dict_deviceStatuses.ContainsKey(SerialNumber) && dict_deviceStatuses[SerialNumber]);

        }

        /// <summary>
        /// Sets the admin password
        /// </summary>
        /// <param name="Password"></param>
        /// <returns></returns>
        public Boolean setAdminPassword(String Password)
        {

            if (sql == null)
            {
                sql = new SQLiteConnection();

                SQLiteConnectionStringBuilder str = new SQLiteConnectionStringBuilder()
                {

                    DataSource = Path.Combine(Path_DataFolder, DatabaseName),

                };

                sql.ConnectionString = str.ConnectionString;

                com = new SQLiteCommand("", sql);
                sql.Open();

            }

            //Check if administrator password hasn't been set
            if (getAdminPassword() == "-1")
            {

                // Runs only when getAdminPassword found no row, so the first password set is kept
                // and later calls return false. Row _id 1 stores PasswordHash.Create's output;
                // SQLite does not enforce the varchar2(10) length, so a longer string is stored
                // whole.
                com.CommandText = "insert into tbAdmin (_id, MasterPassword) values (1, @MasterPassword)";
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@MasterPassword", PasswordHash.Create(Password));
                com.ExecuteNonQuery();
                com.Parameters.Clear();

                return true;

            }

            return false;
        }

        /// <summary>
        /// Returns the first tbUser row's UserPassword, or "-1" when the table has no rows; no
        /// method in this class writes to tbUser.
        /// </summary>
        public String getUserPassword()
        {
            if (sql == null)
            {
                sql = new SQLiteConnection();

                SQLiteConnectionStringBuilder str = new SQLiteConnectionStringBuilder()
                {

                    DataSource = Path.Combine(Path_DataFolder, DatabaseName),

                };

                sql.ConnectionString = str.ConnectionString;

                com = new SQLiteCommand(sql);
                sql.Open();

            }

            com.CommandText = "select UserPassword from tbUser";
            SQLiteDataReader reader = com.ExecuteReader();

            if (reader.Read())
            {

                String pass = reader.GetString(0);
                reader.Close();
                return pass;

            }

            reader.Close();

            return "-1";

        }

        /// <summary>
        /// Gets the administrator password
        /// </summary>
        /// <returns></returns>
        public String getAdminPassword()
        {

            if (sql == null)
            {
                sql = new SQLiteConnection();

                SQLiteConnectionStringBuilder str = new SQLiteConnectionStringBuilder()
                {

                    DataSource = Path.Combine(Path_DataFolder, DatabaseName),

                };

                sql.ConnectionString = str.ConnectionString;

                com = new SQLiteCommand(sql);
                sql.Open();

            }

            // select * depends on column order: index 1 is MasterPassword, as tbAdmin is created
            // in the constructor.
            com.CommandText = "select * from tbAdmin";
            SQLiteDataReader reader = com.ExecuteReader();

            String password;

            // Only the first row counts; "-1" is the not-set marker that setAdminPassword and the
            // authentication thread compare against.
            if (reader.Read())
                password = reader[1].ToString();
            else
                password = "-1";

            reader.Close();
            reader.Dispose();


            return password;

        }

    }
}
