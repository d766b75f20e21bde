/*
 * Keeps a SQLite database file under the all-users application data folder, holding registered
 * devices and the admin and user password records. The constructor creates the folder and, on
 * first run, the database file with its three tables. It then opens one shared connection and
 * command, which the password and device methods reuse by changing the command text and
 * parameters. getRegisteredDevices opens a connection of its own for each call instead. Passwords
 * are stored as whatever Untitled.PasswordHash.Create returns for the given text. The read methods
 * return "-1" when no record exists, and the set methods rely on that to insert only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Service_Manager.Core;
using System.Data.SQLite;

namespace Service_Manager
{
    public class AuthenticationHandler
    {
        /// <summary>
        /// Built anew on every read from Environment.GetFolderPath, so the constructor and every
        /// method point at the same machine-wide folder.
        /// </summary>
        public string Path_DataFolder
        {
            get
            {
                return Path.Combine(
  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Sync Manager");
            }
        }

        /// <summary>
        /// True once the data folder exists or was created here; getRegisteredDevices reads it to
        /// choose between querying the table and returning the placeholder list.
        /// </summary>
        private bool DatabaseExist = false;
        private string DatabaseName = "dsync.s3db";
        /// <summary>
        /// Replaced with a new list on every getRegisteredDevices call, so a reference taken
        /// earlier keeps the old contents.
        /// </summary>
        public List<Device> lstDevices = new List<Device>();

        /// <summary>
        /// Shared connection and command, opened in the constructor and left open for the object's
        /// lifetime; each call that reuses com overwrites its CommandText and parameters, so such
        /// calls must not overlap.
        /// </summary>
        SQLiteConnection sql = null;
        SQLiteCommand com = null;

        public AuthenticationHandler()
        {
            if (!Directory.Exists(Path_DataFolder))
            {
                // A failure to create the folder is only recorded as DatabaseExist false; the file
                // steps below still run.
                try
                {
                    Directory.CreateDirectory(Path_DataFolder);
                    DatabaseExist = true;
                }
                catch (IOException)
                {
                    // cant write on this drive
                    DatabaseExist = false;
                }
                catch (Exception)
                {
                    DatabaseExist = false;
                }
            }
            else {
                DatabaseExist = true;
            }

            sql = new SQLiteConnection();

            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
           
            sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
            // Version 3 selects the SQLite 3 file format in the connection string.
            sb.Version = 3;
            sql.ConnectionString = sb.ConnectionString;
            com = new SQLiteCommand(sql);

            // Tables are created only when the database file is missing, so an existing file is
            // used with whatever schema it already has.
            if (!File.Exists(Path.Combine(Path_DataFolder, DatabaseName))) {
                SQLiteConnection.CreateFile(Path.Combine(Path_DataFolder, DatabaseName));
                sql.Open();
                // IsAdmin and Allowed hold integer flags; getRegisteredDevices treats exactly 1 as
                // true and any other value as false.
                com.CommandText = "create table tbDeviceStatus (_id integer primary key not null, SerialNumber varchar2(30), IsAdmin Integer(1), Allowed Integer(1), DateRegistered varchar2(100), DataSent varchar2(100), DataReceived varchar2(100), LastConnected varchar2(100))";
                com.ExecuteNonQuery();

                // tbAdmin and tbUser have no key; the set methods keep each to a single row by
                // inserting only when the matching read returns "-1".
                com.CommandText = "create table tbAdmin (_id integer, MasterPassword varchar2(10))";
                com.ExecuteNonQuery();

                com.CommandText = "create table tbUser (_id integer, UserPassword varchar2(10))";
                com.ExecuteNonQuery();
            }
            
            // On first run the connection was already opened for table creation, so this check
            // avoids opening it a second time.
            if (sql.State != ConnectionState.Open)
                sql.Open();
        }

        /// <summary>
        /// Returns one Device per row of tbDeviceStatus. When the table is empty, or the data
        /// folder was not available, the list holds a single placeholder with serial "No Device
        /// Registered" and date " -- ", so callers always get at least one entry.
        /// </summary>
        public List<Device> getRegisteredDevices()
        {
            if (DatabaseExist)
            {
                lstDevices = new List<Device>();
                // Uses its own connection rather than the shared one and closes it again before
                // returning.
                SQLiteConnection sqlConn = new SQLiteConnection();
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                sb.Version = 3;
                sqlConn.ConnectionString = sb.ConnectionString;
               
                SQLiteCommand com = new SQLiteCommand();

                sqlConn.Open();

                    com.Connection = sqlConn;
                    com.CommandText = "select SerialNumber, IsAdmin, Allowed, DateRegistered from tbDeviceStatus";

                    SQLiteDataReader dr = com.ExecuteReader();

                    // The first Read decides between real rows and the placeholder; the loop below
                    // then adds the remaining rows.
                    if (dr.Read())
                    {
                        // Example: a row ("ABC", 1, 0, ...) gives IsAdmin true and IsAllowed
                        // false.
                        lstDevices.Add(new Device()
                        {
                            SerialNumber = dr.GetString(0),
                            IsAdmin = dr.GetInt32(1) == 1,
                            IsAllowed = dr.GetInt32(2) == 1,
                            DateRegistered = dr.GetString(3),
                        });

                        while (dr.Read())
                        {
                            lstDevices.Add(new Device()
                            {
                                SerialNumber = dr.GetString(0),
                                IsAdmin = dr.GetInt32(1) == 1,
                                IsAllowed = dr.GetInt32(2) == 1,
                                DateRegistered = dr.GetString(3),
                            });
                        };
                        dr.Close();
                    }
                    else
                    {
                        dr.Close();
                        lstDevices.Add(new Device()
                        {
                            SerialNumber = "No Device Registered",
                            IsAdmin = false,
                            IsAllowed = false,
                            DateRegistered = " -- "
                        });
                    }
                sqlConn.Close();
                return lstDevices;
            }
            else
            {
                lstDevices = new List<Device>();
                lstDevices.Add(new Device()
                {
                    SerialNumber = "No Device Registered",
                    IsAdmin = false,
                    IsAllowed = false,
                    DateRegistered = " -- "
                });
                return lstDevices;
            }  
        }

        /// <summary>
        /// Stores the hashed password only when no admin record exists yet; if one is already
        /// stored it returns false and changes nothing, so ChangeAdminPassword is the way to
        /// replace it.
        /// </summary>
        public bool setAdminPassword(string Password)
        {
            if (sql == null)
            {
                sql = new SQLiteConnection();
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                sql.ConnectionString = sb.ConnectionString;
                com = new SQLiteCommand("", sql);
                sql.Open();
            }

            if (getAdminPassword() == "-1")
            {
                com.CommandText = "insert into tbAdmin (_id, MasterPassword) values (1, @password)";
                // Cleared first because the command is shared and may still carry parameters from
                // an earlier call.
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@password", Untitled.PasswordHash.Create(Password));
                com.ExecuteNonQuery();
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Same rule as setAdminPassword applied to tbUser: inserts row 1 with the hash only when
        /// getUserPassword returns "-1", otherwise returns false.
        /// </summary>
        public bool setUserPassword(string Password)
        {
            if (sql == null)
            {
                sql = new SQLiteConnection();
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                sql.ConnectionString = sb.ConnectionString;
                com = new SQLiteCommand("", sql);
                sql.Open();
            }

            if (getUserPassword() == "-1")
            {
                com.CommandText = "insert into tbUser (_id, UserPassword) values (1, @password)";
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@password", Untitled.PasswordHash.Create(Password));
                com.ExecuteNonQuery();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the stored value of the first tbUser row, which is the hash written by the set
        /// or change method rather than the plain text, or "-1" when the table has no row.
        /// </summary>
        public string getUserPassword()
        {
            if (sql == null)
            {
                sql = new SQLiteConnection();
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                sql.ConnectionString = sb.ConnectionString;
                com = new SQLiteCommand(sql);
                sql.Open();
            }

                com.CommandText = "select UserPassword from tbUser";

                SQLiteDataReader dr = com.ExecuteReader();

                if (dr.Read())
                {
                    string returnPass = dr.GetString(0);
                    dr.Close();
                    return returnPass;
                }
                else
                {
                    dr.Close();
                    return "-1";
                }
        }

        /// <summary>
        /// Replaces UserPassword in every tbUser row, since the update has no where clause; with no
        /// row present nothing is written, yet true is still returned. Any exception is turned into
        /// false.
        /// </summary>
        public bool ChangeUserPassword(string newPassword)
        {
            try
            {
                if (sql == null)
                {
                    sql = new SQLiteConnection();
                    SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                    sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                    sql.ConnectionString = sb.ConnectionString;
                    com = new SQLiteCommand(sql);
                    sql.Open();
                }
                com.CommandText = "update tbUser set UserPassword  = @password";
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@password", Untitled.PasswordHash.Create(newPassword));
                com.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets Allowed to 0 for every row with this serial. It returns true even when no row
        /// matches, because an update touching no rows does not fail; only an exception gives
        /// false.
        /// </summary>
        public bool BlockDevice(string SerialNumber)
        {
            try
            {
                if (sql == null)
                {
                    sql = new SQLiteConnection();
                    SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                    sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                    sql.ConnectionString = sb.ConnectionString;
                    com = new SQLiteCommand(sql);
                    sql.Open();
                }
                com.CommandText = "update tbDeviceStatus set Allowed = 0 where SerialNumber = @serial";
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@serial", SerialNumber);
                com.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counterpart of BlockDevice that sets Allowed to 1, with the same return rules.
        /// </summary>
        public bool AllowDevice(string SerialNumber)
        {
            try
            {
                if (sql == null)
                {
                    sql = new SQLiteConnection();
                    SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                    sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                    sql.ConnectionString = sb.ConnectionString;
                    com = new SQLiteCommand(sql);
                    sql.Open();
                }
                com.CommandText = "update tbDeviceStatus set Allowed = 1 where SerialNumber = @serial";
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@serial", SerialNumber);
                com.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces MasterPassword in every tbAdmin row with the hash of the new text; like
        /// ChangeUserPassword it returns true even when the table is empty.
        /// </summary>
        public bool ChangeAdminPassword(string NewPassword)
        {
            try
            {
                if (sql == null)
                {
                    sql = new SQLiteConnection();
                    SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                    sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                    sql.ConnectionString = sb.ConnectionString;
                    com = new SQLiteCommand(sql);
                    sql.Open();
                }
                com.CommandText = "update tbAdmin set MasterPassword = @password";
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@password", Untitled.PasswordHash.Create(NewPassword));
                com.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the first tbAdmin row and returns its MasterPassword as text, or "-1" when there
        /// is no admin record.
        /// </summary>
        public string getAdminPassword()
        {
            if (sql == null)
            {
                sql = new SQLiteConnection();
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                sb.DataSource = Path.Combine(Path_DataFolder, DatabaseName);
                sql.ConnectionString = sb.ConnectionString;
                com = new SQLiteCommand(sql);
                sql.Open();
            }
            com.CommandText = "select * from tbAdmin";

            SQLiteDataReader dr = com.ExecuteReader();
            string returnPass;
            if (dr.Read())
            {
                // Index 1 follows the column order of the create statement (_id, MasterPassword);
                // ToString turns a NULL value into an empty string instead of throwing.
                returnPass = dr[1].ToString();
            }
            else {
                returnPass = "-1";
            }
            // Closed on both paths, so the shared command is free for the next query.
            dr.Close();
            dr.Dispose();
            return returnPass;
        }
    }
}
