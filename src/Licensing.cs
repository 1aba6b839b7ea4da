/*
 * Decides whether the program runs as Trial or Pro by combining three things: a machine ID built
 * from the C: volume serial and the first CPU ID, license data stored in a password-protected
 * SQLite file under the common application data folder, and requests to a license web server.
 * CheckLicense reads the stored data and compares its device ID with this machine. It asks the
 * server again when the license is time-limited or more than six days have passed since the last
 * successful check. Every failure falls back to Trial and records a message in LastError. The
 * shared licenseData object supplies the query parameters for every server request.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Net;
using System.IO;
using System.Text;
using System.Management;
using System.Data;
using System.Data.SQLite;

namespace VeldaTor
{
    public class Licensing
    {
        /// <summary>
        /// Fallback IDs used when a hardware query throws or returns nothing. They are 8 and 16
        /// characters long, so the slicing at the end of GetUniqueID always has enough characters.
        /// </summary>
        private static string PlaceholderVolId = "FFFFFFFF";
        private static string PlaceholderCpuId = "FFFFFFFFFFFFFFFF";

        // Access properties
        public LicenseInfo licenseData;
        public string LastError { get; set; }
        /// <summary>
        /// Casts the int field back to the enum. The field is set in CheckLicense, so read this
        /// property after CheckLicense has run.
        /// </summary>
        public LicenseTypes ServerType
        {
            get
            {
                return (LicenseTypes)serverType;
            }
        }

        /// <summary>
        /// Holds the server's licence_expire text unchanged. It stays empty unless a status check
        /// reported one. ActivationForm parses it as year-month-day.
        /// </summary>
        public string ExpirationDate { get; set; }

        private string MachineID { get; set; }

        // Server info
        string serverUrl;

        // Names of files
        string licensePath;

        // Result of license check
        int serverType;

        // Time of last successful license check (UTC)
        public DateTime LastValidationDate;

        /// <summary>
        /// Each value selects one woo_sl_action keyword in GetActionString.
        /// </summary>
        private enum RequestTypes
        {
            Check,
            Activate,
            Deactivate
        };

        /// <summary>
        /// Maps the server's JSON field names, including the licence spelling. Callers compare
        /// status and status_code to decide success.
        /// </summary>
        [DataContract]
        internal class JSONResponse
        {
            [DataMember(Name = "status")]
            internal string status { get; set; }
            [DataMember(Name = "status_code")]
            internal string status_code { get; set; }
            [DataMember(Name = "message")]
            internal string message { get; set; }
            [DataMember(Name = "licence_status")]
            internal string licence_status { get; set; }
            [DataMember(Name = "licence_start")]
            internal string licence_start { get; set; }
            [DataMember(Name = "licence_expire")]
            internal string licence_expire { get; set; }
        }

        internal static class JSONSerializer<TType> where TType : class
        {
            public static string Serialize(TType instance)
            {
                var serializer = new DataContractJsonSerializer(typeof(TType));
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, instance);
                    return Encoding.Default.GetString(stream.ToArray());
                }
            }

            /// <summary>
            /// ReadObject throws a SerializationException on malformed JSON. The callers' general
            /// catch blocks turn that into LastError.
            /// </summary>
            public static TType DeSerialize(string json)
            {
                using (var stream = new MemoryStream(Encoding.Default.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(TType));
                    return serializer.ReadObject(stream) as TType;
                }
            }
        }

        [DataContract]
        public class LicenseInfo
        {
            [DataMember(Name = "userKey")]
            public string userKey;
            [DataMember(Name = "deviceId")]
            public string deviceId;
            [DataMember(Name = "productId")]
            public string productId;

            /// <summary>
            /// Empty strings keep GetActionString and the Equals calls in IsLimitedTimeLicense from
            /// meeting null before any data is loaded.
            /// </summary>
            public LicenseInfo()
            {
                userKey   = string.Empty;
                deviceId  = string.Empty;
                productId = string.Empty;
            }
        }

        public Licensing(DateTime lastValidation)
        {
            serverUrl = "https://license-server.example/index.php";
            LastError = string.Empty;

            // The path ends in a backslash, so file names such as license.db3 are appended
            // directly.
            licensePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + 
                          "\\RalvaRel\\TalvaTixX Server\\";
            licenseData = new LicenseInfo();
            LastValidationDate = lastValidation;

            ExpirationDate = string.Empty;
        }

        /// <summary>
        /// Builds the query string from the request type and licenseData. For example, Check with
        /// product SCX-PRO-1, key K and device D gives
        /// ?woo_sl_action=status-check&amp;product_unique_id=SCX-PRO-1&amp;licence_key=K&amp;domain=D.
        /// </summary>
        private string GetActionString(RequestTypes requestType)
        {
            string actionString = "?woo_sl_action=";

            switch (requestType)
            {
                case RequestTypes.Check:
                    actionString += "status-check&";
                    break;
                case RequestTypes.Activate:
                    actionString += "activate&";
                    break;
                case RequestTypes.Deactivate:
                    actionString += "deactivate&";
                    break;
            }

            actionString += string.Format("product_unique_id={0}&licence_key={1}&domain={2}",
                                          licenseData.productId,
                                          licenseData.userKey,
                                          licenseData.deviceId);
            
            return actionString;
        }

        private JSONResponse SendRequest(RequestTypes requestType)
        {
            // The OR adds TLS 1.2 to the process-wide set of allowed protocols without removing
            // the ones already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string request = serverUrl;
            request += GetActionString(requestType);
            WebRequest httpWebRequest = WebRequest.Create(request);

            // A 10-second timeout. Timeouts and HTTP error statuses from GetResponse surface as
            // WebException, which the callers pass to GetWebException.
            httpWebRequest.Timeout = 10000;
            httpWebRequest.Proxy = null;

            WebResponse webResponse = httpWebRequest.GetResponse();
            string text;
            using (Stream responseStream = webResponse.GetResponseStream())
            {
                StreamReader responseReader = new StreamReader(responseStream);
                text = responseReader.ReadToEnd();
            }
            webResponse.Close();

            // Just removes the HTML code before the JSON text
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');

            // With no opening or closing brace in the body, null is returned, and every caller
            // turns that into an "Invalid server response" exception.
            if (start != -1 && end != -1)
            {
                // Keeps everything from the first opening brace to the last closing brace
                // inclusive. A body of <p>x</p>{"status":"success"}<br> becomes
                // {"status":"success"}.
                text = text.Substring(start, end - start + 1);
                JSONResponse json = JSONSerializer<JSONResponse>.DeSerialize(text);
                return json;
            }

            return null;
        }

        /// <summary>
        /// Builds the text stored in LastError. When the server answered, the text includes the
        /// numeric status code, its description and any body. When there was no response at all,
        /// such as a DNS failure or timeout, it gives a fixed sentence.
        /// </summary>
        private string GetWebException(WebException wex)
        {
            string message = "License Server error: ";
            HttpWebResponse webResponse = wex.Response as HttpWebResponse;
            if (webResponse != null)
            {
                message += string.Format("\r\nThe error code is {0}, the error message: {1}.",
                                        (int)webResponse.StatusCode,
                                        webResponse.StatusDescription);

                using (StreamReader responseReader = new StreamReader(webResponse.GetResponseStream()))
                {
                    string content = responseReader.ReadToEnd();
                    if (!string.IsNullOrEmpty(content))
                    {
                        message += "\r\n\r\nServer response:\r\n" + content;
                    }
                }
            }
            else
            {
                message += "Could not communicate with server.\r\n";
            }

            return message;
        }

        public void CheckLicense()
        {
            try
            {
                // Passing "C" skips the drive search in GetUniqueID, so the ID is tied to the C:
                // volume.
                MachineID = GetUniqueID("C");

                // Check if there is saved license info on disk
                if (!ReadLicenseDB())
                {
                    // license database doesn't exist and no valid license data
                    serverType = (int)LicenseTypes.Trial;
                    // Reached when ReadLicenseDB returns false. That covers a missing file and any
                    // read error, and in the error case LastError keeps ReadLicenseDB's message.
                    licenseData.deviceId = MachineID;
                }
                else
                {
                    // Check if license is for this device (device ID just restored from file)
                    if (licenseData.deviceId.Equals(MachineID))
                    {
                        // There is a valid license file on disk. Re-check it once for week
                        DateTime now = DateTime.Now.ToUniversalTime();
                        // Both times are compared as UTC, so the caller must supply
                        // LastValidationDate in UTC. Days counts whole days only: 6 days 23 hours
                        // gives 6 and skips the check, while 7 days triggers it.
                        TimeSpan timeLeft = now.Subtract(LastValidationDate);

                        // Limited-time licenses are checked with the server on every call, so an
                        // ended period is noticed right away. Other Pro licenses are checked only
                        // after the seven-day mark. Within that week Pro is granted without a
                        // request, and LastValidationDate is left as it was.
                        if (IsLimitedTimeLicense() || timeLeft.Days > 6)
                        {
                            // Can just send server status-check request
                            JSONResponse json = SendRequest(RequestTypes.Check);

                            // The expiration date is copied before the status test, so it is kept
                            // even when the check then fails.
                            if (json == null)
                                throw new Exception("Invalid server response");
                            
                            if (!string.IsNullOrEmpty(json.licence_expire))
                                ExpirationDate = json.licence_expire;

                            // Only status success with code s205 grants Pro. Any other answer
                            // throws with the server's message, which the general catch turns into
                            // Trial.
                            if (json.status.Equals("success") && json.status_code.Equals("s205"))
                            {
                                serverType = (int)LicenseTypes.Pro;

                                // If successful, store time for one week from now
                                LastValidationDate = now;
                            }
                            else
                            {
                                throw new Exception(json.message);
                            }
                        }
                        else
                        {
                            // Re-validation can wait 
                            serverType = (int)LicenseTypes.Pro;
                        }
                    }
                    else
                    {
                        // Devise ID mismatch for saved license
                        serverType = (int)LicenseTypes.Trial;
                        // A license stored for another machine is ignored. deviceId is reset to
                        // this machine, so the activation dialog shows the current ID.
                        licenseData.deviceId = MachineID;
                    }
                }
            }
            catch (WebException wex) // server failure
            {
                // Every failure path ends in the same state: Trial, a message in LastError, and
                // deviceId set to this machine.
                LastError = GetWebException(wex);
                serverType = (int)LicenseTypes.Trial;
                licenseData.deviceId = MachineID;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                serverType = (int)LicenseTypes.Trial;
                licenseData.deviceId = MachineID;
            }
        }

        /// <summary>
        /// The serverType parameter hides the field of the same name, and only Pro is accepted.
        /// deviceId is not set here, so CheckLicense must run first to fill it before the activate
        /// request is built.
        /// </summary>
        public bool ActivateLicense(string key, LicenseTypes serverType)
        {
            try
            {
                if (serverType != LicenseTypes.Pro)
                    throw new Exception("Invalid product activation request");

                // The key prefix picks the product, compared case-insensitively. A key starting
                // SCX1Y gives SCX-PRO1YR-1, and a key matching none of the three prefixes gives
                // SCX-PRO-1.
                if (key.StartsWith("scx1m", StringComparison.OrdinalIgnoreCase))
                {
                    licenseData.productId = "SCX-PRO1MO-1";
                }
                else if (key.StartsWith("scx3m", StringComparison.OrdinalIgnoreCase))
                {
                    licenseData.productId = "SCX-PRO3MO-1";
                }
                else if (key.StartsWith("scx1y", StringComparison.OrdinalIgnoreCase))
                {
                    licenseData.productId = "SCX-PRO1YR-1";
                }
                else
                {
                    licenseData.productId = "SCX-PRO-1";
                }

                // The key and product ID stay in licenseData even if activation then fails.
                licenseData.userKey = key;
                JSONResponse json = SendRequest(RequestTypes.Activate);

                if (json == null)
                    throw new Exception("Invalid server response");

                if (json.status.Equals("success"))
                {
                    // Both s100 and s101 count as success. Any other code, even with status
                    // success, falls through to the throw below.
                    if (json.status_code.Equals("s100") || json.status_code.Equals("s101"))
                    {
                        // The database is written only after the server accepts the key.
                        SaveLicenseDB();
                        return true;
                    }
                }

                throw new Exception(json.message);
            }
            catch (WebException wex) // server failure
            {
                LastError = GetWebException(wex);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return false;
        }

        public bool DeactivateLicense()
        {
            // DeactivateLicense uses the licenseData already loaded, so the request carries the
            // stored key, product and device.
            string luPath = licensePath + "license.db3";

            // Old location before I learned about SpecialFolders
            string vsPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                            "\\VirtualStore\\ProgramData\\RalvaRel\\TalvaTixX Server\\license.db3";
            
            try
            {
                JSONResponse json = SendRequest(RequestTypes.Deactivate);

                if (json == null)
                    throw new Exception("Invalid server response");

                if (json.status.Equals("success") && json.status_code.Equals("s201"))
                {
                    // File.Delete does not throw for a missing file, so the main file is deleted
                    // without an existence check. The second path is checked first with Exists.
                    System.IO.File.Delete(luPath);

                    if (System.IO.File.Exists(vsPath))
                        System.IO.File.Delete(vsPath);

                    // Only the files are removed. licenseData and serverType are unchanged in
                    // memory, and the next CheckLicense finds no database and returns Trial.
                    return true;
                }

                throw new Exception(json.message);
            }
            catch (WebException wex) // server failure
            {
                LastError = GetWebException(wex);
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// These three IDs are exactly the ones ActivateLicense assigns for the scx1m, scx3m and
        /// scx1y prefixes.
        /// </summary>
        private bool IsLimitedTimeLicense()
        {
            return licenseData.productId.Equals("SCX-PRO1MO-1") ||
                   licenseData.productId.Equals("SCX-PRO3MO-1") ||
                   licenseData.productId.Equals("SCX-PRO1YR-1");
        }

        public bool SaveLicenseFile()
        {
            try
            {
                string filePath = licensePath + "license.lic";

                FileInfo file = new FileInfo(filePath);
                // Creates the whole folder chain if needed and does nothing when it already
                // exists.
                file.Directory.Create();

                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    // The key is converted so nobody can see plain text
                    string pKey  = Convert.ToBase64String(Encoding.UTF8.GetBytes(licenseData.userKey));

                    // Writes three lines: product ID, the Base64 form of the key, and device ID.
                    // ReadLicenseFile reads them back in the same order.
                    writer.WriteLine(licenseData.productId);
                    writer.WriteLine(pKey);
                    writer.WriteLine(licenseData.deviceId);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public bool ReadLicenseFile()
        {
            try
            {
                string filePath = licensePath + "license.lic";

                // A missing file returns false without touching LastError. A missing folder raises
                // DirectoryNotFoundException, which is not a FileNotFoundException, so it reaches
                // the general catch and sets LastError.
                using (StreamReader reader = new StreamReader(filePath))
                {
                    licenseData.productId   = reader.ReadLine();
                    string pKey = reader.ReadLine();
                    // With fewer than two lines pKey is null, and FromBase64String throws an
                    // exception that the general catch handles.
                    licenseData.userKey = Encoding.UTF8.GetString(Convert.FromBase64String(pKey));
                    licenseData.deviceId    = reader.ReadLine();
                    return true;
                }
            }
            catch (FileNotFoundException) // Not a real error
            {
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        private string GetUniqueID(string drive)
        {
            if (drive == string.Empty)
            {
                //Find first drive
                foreach (DriveInfo compDrive in DriveInfo.GetDrives())
                {
                    // With an empty drive argument, the root of the first ready drive is used. For
                    // example, C:\ becomes C after the trimming below.
                    if (compDrive.IsReady)
                    {
                        drive = compDrive.RootDirectory.ToString();
                        break;
                    }
                }
            }

            if (drive.EndsWith(":\\"))
            {
                //C:\ -> C
                drive = drive.Substring(0, drive.Length - 2);
            }

            string volumeSerial;
            string cpuID;

            try
            {
                // Any WMI failure, such as a drive with no serial, falls back to the 8-character
                // placeholder.
                volumeSerial = GetVolumeSerial(drive);
            }
            catch (Exception)
            {
                //Drive doesn't have a serial number - give it an 8 char placeholder
                volumeSerial = PlaceholderVolId;
            }

            try
            {
                cpuID = GetCPUID();
            }
            catch (Exception)
            {
                //Failed - give it a 16 char placeholder
                cpuID = PlaceholderCpuId;
            }

            if (string.IsNullOrEmpty(volumeSerial))
            {
                volumeSerial = PlaceholderVolId;
            }

            // cpuID needs at least 13 characters for the slicing in the return. For
            // ABCDEFGHIJKLMNOP with volume 1234ABCD the result is NOPBCDE-1234ABCD-EFGH, and with
            // both placeholders it is FFFFFFF-FFFFFFFF-FFFF.
            if (string.IsNullOrEmpty(cpuID))
            {
                cpuID = PlaceholderCpuId;
            }

            //Mix them up and remove some useless 0's
            return cpuID.Substring(13) + cpuID.Substring(1, 4) + "-" + 
                   volumeSerial        + "-" + cpuID.Substring(4, 4);
        }

        private string GetVolumeSerial(string drive)
        {
            // Queries the Win32_LogicalDisk instance whose DeviceID is the drive letter followed
            // by a colon, for example C:.
            ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + drive + ":\"");
            disk.Get();

            string volumeSerial = disk["VolumeSerialNumber"].ToString();
            disk.Dispose();

            return volumeSerial;
        }

        private string GetCPUID()
        {
            string cpuInfo = "";
            ManagementClass mc = new ManagementClass("win32_processor");
            ManagementObjectCollection moc = mc.GetInstances();

            // The test is true on the first pass, so the loop reads the first processor's ID and
            // stops. With no processors cpuInfo stays empty, and GetUniqueID then substitutes the
            // placeholder.
            foreach (ManagementObject mo in moc)
            {
                if (cpuInfo == "")
                {
                    //Get only the first CPU's ID
                    cpuInfo = mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }
            return cpuInfo;
        }

        public bool SaveLicenseDB()
        {
            string tableName = "LicenseInfo";
            string filePath = licensePath + "license.db3";

            FileInfo file = new FileInfo(filePath);
            file.Directory.Create();

            try
            {
                // Dropping and recreating the table before each save leaves exactly one row after
                // a successful save.
                string m_sqlCmd = "DROP TABLE IF EXISTS [" + tableName + "]; " +
                "CREATE TABLE [" + tableName + "] ([ID] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n" +
                                     "[ProductId] VARCHAR(48) NULL,\r\n" +
                                     "[DeviceId] VARCHAR(48) NULL,\r\n" +
                                     "[Key] VARCHAR(100) NULL);";

                SQLiteConnection m_dbConn;

                // A new file is created and opened without a password, and ChangePassword then
                // encrypts it. An existing file is opened with the password.
                if (!System.IO.File.Exists(filePath))
                {
                    SQLiteConnection.CreateFile(filePath);
                    m_dbConn = new SQLiteConnection("data source=" + filePath);
                }
                else
                {
                    m_dbConn = new SQLiteConnection("data source=" + filePath + "; Password=" + Password);
                }
                using (m_dbConn)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(m_dbConn))
                    {
                        // ChangePassword runs before any command. On a new file it sets the
                        // password; on an existing file opened with the same password it sets the
                        // same one again.
                        m_dbConn.Open();

                        // If there is an old license without a password then this should
                        // work. If there is an old license with a password the first command
                        // will fail and the license file can just be overwritten after deletion.
                        m_dbConn.ChangePassword(Password);

                        cmd.CommandText = m_sqlCmd;
                        cmd.ExecuteNonQuery();

                        using (SQLiteTransaction t = m_dbConn.BeginTransaction())
                        {
                            // Three positional ? parameters carry productId, deviceId and userKey
                            // in the column order of the INSERT.
                            cmd.CommandText = "INSERT INTO " + tableName + " (ProductId, DeviceId, Key) Values(?,?,?)";
                            cmd.Parameters.Add(new SQLiteParameter(DbType.String));
                            cmd.Parameters.Add(new SQLiteParameter(DbType.String));
                            cmd.Parameters.Add(new SQLiteParameter(DbType.String));

                            cmd.Parameters[0].Value = licenseData.productId;
                            cmd.Parameters[1].Value = licenseData.deviceId;
                            cmd.Parameters[2].Value = licenseData.userKey;

                            cmd.ExecuteNonQuery();
                            t.Commit();
                        }
                    }
                }

                return true;
            }
            catch (SQLiteException ex)
            {
                // On this exact SQLite message, the unreadable file is deleted and the save
                // retried. The retry takes the new-file branch because the file no longer exists.
                if (ex.Message.Equals("file is encrypted or is not a database\r\nnot an error"))
                {
                    // This happens when the SCX 1.2.5 license file exists where the
                    // attempt to change password gets denied. The file can be overwritten.
                    System.IO.File.Delete(filePath);
                    return SaveLicenseDB();
                }

                LastError = "License Database Save Error: " + ex.Message;
                LastError += "\n";
                return false;
            }
            catch (Exception ex)
            {
                LastError = "License Database Save Error: " + ex.Message;
                LastError += "\n";
                return false;
            }
        }

        /// <summary>
        /// A missing file returns false without setting LastError. A wrong password or damaged file
        /// throws, and the catch records LastError.
        /// </summary>
        public bool ReadLicenseDB()
        {
            try
            {
                string filePath = licensePath + "license.db3";
                if(!System.IO.File.Exists(filePath))
                    return false;

                string tableName = "LicenseInfo";
                string connString = "data source=" + filePath + "; Password=" + Password;
                
                using (SQLiteConnection dbConn = new SQLiteConnection(connString))
                {
                    dbConn.Open();
                    using (SQLiteCommand cmd = dbConn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM " + tableName;
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Column 0 is the ID, so indexes 1 to 3 match ProductId, DeviceId
                                // and Key as created in SaveLicenseDB. With several rows the last
                                // one wins. With none, true is returned and licenseData is left as
                                // it was.
                                licenseData.productId = reader.GetString(1);
                                licenseData.deviceId = reader.GetString(2);
                                licenseData.userKey = reader.GetString(3);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = "License Database Read Error: " + ex.Message;
                LastError += "\n";
                return false;
            }
        }

        /// <summary>
        /// SaveLicenseDB and ReadLicenseDB both use this value. The file must be written and read
        /// with the same password or opening it fails.
        /// </summary>
        private static string Password = "LICENSE_DB_PASSWORD";
    }
}
