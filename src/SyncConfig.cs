/*
 * Reads a plain-text file of key=value lines into settings for the sync service. The constructor
 * matches each key against the Description attribute of this class's string and Int32 fields and
 * writes the value by reflection, so a new setting only needs a field with a Description. Mode and
 * RemotePath turn their raw text into usable values.
 */
using System;
using System.IO;
using System.ComponentModel;

using WinSCP;
using System.Reflection;

namespace AutoSync
{
    public class SyncConfig
    {
        private object _LockFile = new object();
        public readonly string ConfigFilename = "";

        [Description("Mode")]
        private string _Mode = "r";
        //Renvoi le SynchronisationMode issu du fichier de configuration
        public SynchronizationMode Mode
        {
            get
            {
                // Only "w", in any case, selects upload (Remote); the default "r", an empty value
                // or any other text selects download (Local).
                if (_Mode.ToLower() == "w")
                {
                    return SynchronizationMode.Remote;
                }
                else
                {
                    return SynchronizationMode.Local;
                }
            }
        }

        [Description("DirToSync")]
        private string _DirToSync;
        public String DirToSync
        {
            get
            {
                return _DirToSync;
            }
        }

        [Description("Host")]
        public String Host;

        [Description("RemoteUser")]
        public String RemoteUser;

        [Description("KeyPath")]
        public String KeyPath;

        [Description("HostKeyFingerprint")]
        public String HostKeyFingerprint;

        [Description("RemotePath")]
        private String _RemotePath;
        public String RemotePath
        {
            get
            {
                // One trailing slash is dropped so callers can append "/" plus a name:
                // "/srv/data/" gives "/srv/data", while "/srv/data//" still ends in one slash.
                if (_RemotePath.EndsWith("/"))
                {
                    return _RemotePath.Substring(0, _RemotePath.Length - 1);
                }
                return _RemotePath;
            }
        }

        [Description("FileMask")]
        public String FileMask = "";

        public SyncConfig(String Filename)
        {
            ConfigFilename = Filename;
            // A null filename skips reading and keeps the field defaults; a missing file makes the
            // StreamReader constructor throw to the caller.
            if (Filename != null)
            {
                StreamReader r = new StreamReader(Filename);
                try
                {
                    while (!r.EndOfStream)
                    {
                        // Splitting into at most two parts keeps any later '=' in the value:
                        // "KeyPath=a=b" gives key "KeyPath" and value "a=b". Only the value is
                        // trimmed, so "Host = x" has key "Host " and matches no field. A line with
                        // no '=' sets a field to an empty string only if the whole line is a key.
                        string[] line = r.ReadLine().Split(new char[] { '=' }, 2);
                        string v = "";
                        if (line.Length > 1)
                        {
                            v = line[1].Trim();
                        }
                        String k = line[0];
                        
                        foreach (FieldInfo p in GetType().GetFields(BindingFlags.NonPublic
                                                                    | BindingFlags.Instance
                                                                    | BindingFlags.Public
                                                                    | BindingFlags.GetField))
                        {
                            if (p.FieldType == typeof(String))
                            {
                                DescriptionAttribute[] att = (DescriptionAttribute[])p.GetCustomAttributes(typeof(DescriptionAttribute), false);
                                // Keys are compared exactly and case-sensitively; a key repeated
                                // on several lines keeps its last value.
                                if (att != null && att.Length > 0 && att[0].Description == k)
                                {
                                    p.SetValue(this, v);
                                }
                            }
                            else if (p.FieldType == typeof(Int32))
                            {
                                DescriptionAttribute[] att = (DescriptionAttribute[])p.GetCustomAttributes(typeof(DescriptionAttribute), false);
                                if (att != null && att.Length > 0 && att[0].Description == k)
                                {
                                    p.SetValue(this, Convert.ToInt32(v));
                                }
                            }
                        }
                    }
                }
                finally
                {
                    r.Close();
                }
            }
        }
    }
}
