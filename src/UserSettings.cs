/*
 * Keeps one lazily created settings object whose public properties mirror child elements of
 * Setting/Application in Settings.xml beside the executable. The constructor sets hard-coded
 * defaults, then Load walks every public property by reflection, reads the matching element, and
 * writes any missing element back with the current default, so a new or partial file gets
 * completed. Save turns properties back into text, optionally only the named ones, and rewrites
 * the whole file. Properties marked with EncryptedAttribute are stored encrypted through
 * EncryptionHelper and held decrypted in memory. The XML document lives in static fields shared by
 * Load, Save and getApplicationElement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using ApplicationUpdater.Config;
using AutoSync.Helpers;

namespace AutoSync
{
    public class UserSettings
    {
        private static UserSettings _instance;

        /// <summary>
        /// Created on first read; the constructor does not throw, because load failures are caught
        /// and leave defaults in place.
        /// </summary>
        public static UserSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new UserSettings();
                }
                return _instance;
            }
            private set { _instance = value; }
        }

        /// <summary>
        /// Set once in the constructor; Save and getApplicationElement need these, and they are set
        /// only when the file loaded and had a Setting/Application element.
        /// </summary>
        private static XDocument _xmlDoc;
        private static XElement _application;

        private const String _xmlFileName = @"\Settings.xml";
        private static readonly string _xmlFilePath = (AppDomain.CurrentDomain.BaseDirectory + _xmlFileName);

        /// <summary>
        /// True only when the file loaded and Load ran to its end without throwing.
        /// </summary>
        private bool _isFromFile;

        //APPLICATION SETTINGS
        public int ClientNetworkId { get; private set; }
        public int BranchId { get; private set; }
        public int TerminalNumber { get; private set; }

        public int[] BranchesToSync { get; set; }
        public int[] BranchPricesToSync { get; set; }

        public ProductSyncMode ProductSyncMode { get; private set; }

        public SyncMode SyncMode { get; set; }
        public ManualSyncMode ManualSyncMode { get; set; }
        public bool SuperadminMode { get; set; }

        //DATABASE SETTINGS
        public String Server { get; private set; }
        public String Port { get; private set; }
        public String Database { get; private set; }
        public String Username { get; private set; }

        /// <summary>
        /// Stored encrypted in the file, held as plain text in the property.
        /// </summary>
        [EncryptedAttribute]
        public String Password { get; private set; }

        public String InitialBackupDirectory { get; set; }
        public String BackupTime { get; set; }
        public String BackupDirectory { get; set; }
        public int MaxBackupCount { get; set; }
        public bool AutoBackup { get; set; }

        //FILESERVER SETTINGS
        public string FileServerHostname { get; private set; }
        public string FileServerUsername { get; private set; }

        [EncryptedAttribute]
        public string FileServerPassword { get; private set; }
        public string FileServerRoot { get; private set; }

        public string TerminalFileServerHostname { get; private set; }
        public string TerminalFileServerUsername { get; private set; }

        [EncryptedAttribute]
        public string TerminalFileServerPassword { get; private set; }
        public string TerminalFileServerRoot { get; private set; }

        [EncryptedAttribute]
        public string MasterKey { get; set; }
        [EncryptedAttribute]
        public string BackupKey { get; set; }
        [EncryptedAttribute]
        public string ManualResyncKey { get; set; }


        //DIRECTORIES
        public String DataDirectory { get; private set; }

        public bool LogPatcherQueries { get; private set; }
        public bool SkipOutletProducts { get; private set; }
        public bool SyncOutletProducts { get; private set; }
        public bool TerminalSyncOnly { get; private set; }
        public String ProdPicFolder { get; private set; }
        public int NotifyLastBackupDays { get; private set; }

        public String UpdaterUrl { get; private set; }
        public Int64 UpdaterClientId { get; private set; }
        public String UpdaterClientSecret { get; private set; }

        List<String> _changeList = new List<string>();

        /// <summary>
        /// Prevents a default instance of the UserSettings class from being created.
        /// </summary>
        private UserSettings()
        {
            // Defaults must be set first because Load uses each property's current value as the
            // fallback it writes for missing elements.
            initializeDefaultValue();
            try
            {
                _xmlDoc = XDocument.Load(_xmlFilePath);
                _application = _xmlDoc.Element("Setting").Element("Application");
                Load();
                _isFromFile = true;
            }
            catch (Exception)
            {
                // Any failure, whether a missing file, bad XML, missing elements or a Load
                // exception, keeps the values set so far and marks the instance as not from file.
                _isFromFile = false;
            }
            // Set after Load, so a stored value never turns this mode on at startup.
            SuperadminMode = false;
        }

        public void Load()
        {
            String str = "";
            bool value;
            decimal numValue = 0;

            // check all properties using introspection
            foreach (PropertyInfo pi in typeof(UserSettings).GetProperties())
            {
                // Skips the static Instance property, whose type is UserSettings itself.
                if (pi.PropertyType != typeof(UserSettings))
                {
                    Object propertyValue = pi.GetValue(this, null);
                    Type propertyType = pi.PropertyType;

                    if (propertyType == typeof(String))
                    {
                        // The default is encrypted before being passed on so that, when the
                        // element is missing, the file receives ciphertext; the value read is then
                        // decrypted either way.
                        bool isEncrypted = pi.GetCustomAttributes(true).Where(x => x.GetType() == typeof(EncryptedAttribute)).Count() != 0;

                        str = (propertyValue == null) ? "" : propertyValue.ToString();

                        if (isEncrypted)
                        {
                            str = EncryptionHelper.Encrypt(str);
                        }

                        str = getApplicationElement(pi.Name, str);

                        if (isEncrypted)
                        {
                            str = EncryptionHelper.Decrypt(str);
                        }
                        pi.SetValue(this, str, null);

                    }
                    else if (propertyType == typeof(bool))
                    {
                        value = false;

                        // Bools are stored as '1' or '0'; on reading, only an exact '1' gives
                        // true, so 'true' in the file reads as false.
                        if (propertyValue.ToString() == "1" || propertyValue.ToString() == "true" || propertyValue.Equals(true))
                        {
                            str = "1";
                        }
                        else
                        {
                            str = "0";
                        }

                        value = (getApplicationElement(pi.Name, str)) == "1";

                        pi.SetValue(this, value, null);
                    }
                    else if (propertyType.IsEnum)
                    {
                        // Enums are stored as their integer value; unparsable text leaves numValue
                        // at 0, which is then assigned.
                        str = ((int)propertyValue).ToString();
                        decimal.TryParse(getApplicationElement(pi.Name, str), out numValue);
                        pi.SetValue(this, (int)numValue, null);
                        
                    }
                    else if (propertyType.IsArray)
                    {
                        str = "";
                        Type UnderLyingType = propertyType.GetElementType();

                        // Arrays are stored comma-separated: {3, 7} builds ',3,7', and the leading
                        // comma is dropped to give '3,7'.
                        foreach (var i in (System.Collections.IEnumerable)propertyValue)
                        {
                            str += "," + i.ToString();
                        }

                        if (str.Length > 0)
                        {
                            str = str.Substring(1);
                        }

                        var xSetting = getApplicationElement(pi.Name, str);
                        var objList = new object[] { };

                        if (xSetting.Length > 0)
                        {
                            // Each piece is converted to the element type, so '3,7' becomes int[]
                            // {3, 7}; an empty element yields an empty array.
                            objList = xSetting.Split(',').Select<string, object>(n => { return Convert.ChangeType(n, UnderLyingType); }).ToArray();
                        }

                        var arrayInstance = Array.CreateInstance(UnderLyingType, objList.Length);
                        // Array.Copy unboxes the object array into a typed array so the property
                        // setter accepts it.
                        Array.Copy(objList, arrayInstance, objList.Length);
                        pi.SetValue(this, arrayInstance, null);
                        continue;
                    }
                    else
                    {
                        // Other numbers go through decimal: '4.7' becomes 4 for an int, text that
                        // does not parse becomes 0, and a value outside the target range throws on
                        // the cast.
                        str = (propertyValue == null) ? "0" : propertyValue.ToString();
                        decimal.TryParse(getApplicationElement(pi.Name, str), out numValue);

                        if (propertyType == typeof(Decimal))
                        {
                            pi.SetValue(this, numValue, null);
                        }
                        else if (propertyType == typeof(int))
                        {
                            pi.SetValue(this, (int)numValue, null);
                        }
                        else if (propertyType == typeof(double))
                        {
                            pi.SetValue(this, (double)numValue, null);
                        }
                        else if (propertyType == typeof(long))
                        {
                            pi.SetValue(this, (long)numValue, null);
                        }
                        else if (propertyType == typeof(float))
                        {
                            pi.SetValue(this, (float)numValue, null);
                        }
                        else
                        {
                            // Any property type not handled above aborts Load, which the
                            // constructor catches.
                            throw new Exception();
                        }
                    }
                }
            }
            // Afterwards a non-empty BackupDirectory always ends with a backslash; an empty one
            // stays empty.
            if (!BackupDirectory.EndsWith(@"\") && BackupDirectory != "")
            {
                BackupDirectory += @"\";
            }

            // An empty value in the file falls back to the dumps folder under the user's
            // Documents.
            if (InitialBackupDirectory == "")
            {
                InitialBackupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\dumps\\";
            }
        }

        /// <summary>
        /// Saves the application.
        /// </summary>
        public void Save(params string[] settingsToSave)
        {
            //Save Application Settings
            foreach (PropertyInfo pi in typeof(UserSettings).GetProperties().Where(x=>settingsToSave.Length==0 || settingsToSave.Contains(x.Name)))
            {
                // With no names given every public property is written, otherwise only properties
                // whose names are listed, and unknown names are ignored; values are read through
                // Instance, not this.
                if (pi.PropertyType == typeof(bool))
                {
                    _application.SetElementValue(pi.Name,
                        (bool)pi.GetValue(Instance, null) ? "1" : "0");
                }
                else if (pi.PropertyType == typeof(String))
                {
                    var propertyValue = (string)pi.GetValue(Instance, null);
                    // Encrypted properties are written as ciphertext, matching how Load decrypts
                    // them.
                    if (pi.GetCustomAttributes(true).Where(x => x.GetType() == typeof(EncryptedAttribute)).Count() != 0)
                    {
                        propertyValue = EncryptionHelper.Encrypt(propertyValue);
                    }
                    _application.SetElementValue(pi.Name, propertyValue);
                }
                else if (pi.PropertyType.IsArray)
                {
                    System.Collections.IEnumerable intArray = (System.Collections.IEnumerable)pi.GetValue(Instance, null);
                    // Arrays are joined with commas, the format Load splits on.
                    _application.SetElementValue(pi.Name, String.Join(",", intArray.Cast<Object>().Select(x=> x.ToString()).ToArray()));
                }
                else if (pi.PropertyType.IsEnum)
                {
                    // Enums are written as integers, matching Load's numeric parse.
                    _application.SetElementValue(pi.Name, (int)pi.GetValue(Instance, null));
                }
                else
                {
                    _application.SetElementValue(pi.Name, pi.GetValue(Instance, null).ToString());
                }
            }
            // The whole in-memory document is written, including elements this call did not touch.
            _xmlDoc.Save(_xmlFilePath);
        }

        /// <summary>
        /// Create new Settings.xml
        /// </summary>
        public static void CreateNewSettingsFile()
        {
            // An existing file is copied to a backup name first, then overwritten with an empty
            // Setting/Application skeleton.
            if (File.Exists(_xmlFilePath))
            {
                File.Copy(_xmlFilePath, newBackupName(_xmlFileName));
            }

            XDocument doc = new XDocument();
            
            XElement setting = new XElement("Setting",
                new XElement("Application")
            );

            doc.Add(setting);

            doc.Save(_xmlFilePath);
            // Reading Instance creates the singleton if none exists yet; its Load then fills the
            // empty file with every default, while an existing instance keeps its previously
            // loaded document.
            String x = Instance.BranchId.ToString();
        }
        /// <summary>
        /// Check if client is from settings file.
        /// </summary>
        /// <returns></returns>
        public bool GetIsFromFile()
        {
            return this._isFromFile;
        }

        /// <summary>
        /// Initializes the default value.
        /// </summary>
        private void initializeDefaultValue()
        {
            // These values are the fallbacks Load writes into the file for any element it does not
            // find.
            ClientNetworkId = 0;
            BranchId = 11;
            TerminalNumber = 0;
            BranchesToSync = new int[] { };
            BranchPricesToSync = new int[] { };

            Server = "localhost";
            Port = "3306";
            Database = "welrinex";
            Username = "root";
            Password = "<db-password>";

            BackupTime = "10:00,18:00";
            InitialBackupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\dumps\\";
            BackupDirectory = "";
            MaxBackupCount = 4;
            AutoBackup = true;

            DataDirectory = @"D:\ProgramData\AutoSync";

            FileServerHostname = "fileserver.example";
            FileServerUsername = "welrinex";
            FileServerPassword = "<file-server-password>";
            FileServerRoot = "file_server_dev";

            FileServerHostname = "";
            FileServerUsername = "";
            FileServerPassword = "";
            FileServerRoot = "";

            MasterKey = "admin";
            BackupKey = "";
            ManualResyncKey = "";

            ProductSyncMode = AutoSync.ProductSyncMode.MainOnly;
            SyncMode = AutoSync.SyncMode.Manual;
            ManualSyncMode = AutoSync.ManualSyncMode.Separate;

            LogPatcherQueries = false;
            SkipOutletProducts = false;

        }

        private String getApplicationElement(String name, String defaultValue)
        {
            // Returns the trimmed element text when present; otherwise adds the element with
            // defaultValue and saves the file right away, so every missing setting costs one file
            // write during Load.
            if (_application.Element(name) != null)
            {
                return _application.Element(name).Value.Trim();
            }
            else
            {
                _application.SetElementValue(name, defaultValue);
                _xmlDoc.Save(_xmlFilePath);
                return defaultValue;
            }
        }

        private static String newBackupName(String fileName)
        {
            int counter = 0;
            // Only slashes are removed from the culture's short date, so the name depends on the
            // machine's date format.
            String today = DateTime.Today.ToShortDateString().Trim();
            today = today.Replace("/", "");
            today = "_" + today + ".xml";

            fileName = fileName.Replace(".xml", "");
            int leng = fileName.Length;
            // While the dated name exists, a counter goes onto the base name: for '\Settings' the
            // candidates are '\Settings_<date>.xml', then '\Settings0_<date>.xml',
            // '\Settings1_<date>.xml' and so on.
            while (File.Exists(AppDomain.CurrentDomain.BaseDirectory + fileName + today))
            {
                fileName = fileName.Substring(0, leng);
                fileName += counter.ToString();
                counter++;
            }

            return AppDomain.CurrentDomain.BaseDirectory + fileName + today;
        }

        /// <summary>
        /// Marker with no members; Load and Save look for it on string properties only.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple=false)]
        public class EncryptedAttribute : Attribute
        {
        }
    }
}
