using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.IO;

using WinSCP;
using System.Reflection;

namespace AutoSync
{
    public partial class AutoSync : ServiceBase
    {
        /// <summary>
        /// Loaded in OnStart; when loading fails OnStart returns early and leaves this and _Log
        /// null, so OnStop and OnCustomCommand then do nothing.
        /// </summary>
        private SyncConfig _Config;
        private FileSystemWatcher _CommitWatcher;
        private System.Threading.Timer _Timer;     
        private Thread _UpdateThread;
        private TextWriter _Log;
        private bool _ReCommit;
        /// <summary>
        /// Guards _ReCommit and the swap of _UpdateThread between watcher callbacks and the commit
        /// thread.
        /// </summary>
        private object _ReCommitObject = new object();
        /// <summary>
        /// Held by each pull, so the startup thread, the timer and command 128 never pull at once.
        /// </summary>
        private object _UpdateDirObject = new object();

        public AutoSync()
        {
            InitializeComponent();

            if (!System.Diagnostics.EventLog.SourceExists(ServiceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(ServiceName, "Application");
            }
            EventLog.Source = ServiceName;
            EventLog.Log = "Application";
        }

        private void AddLog(String Log)
        {
            _Log.WriteLine("{0} : {1}", DateTime.Now.ToString(), Log);
        }
        
        protected override void OnStart(string[] args)
        {
            String ServiceDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            
            //Lecture du fichier de configuration
            String ConfigFilename = ServiceDir + Path.DirectorySeparatorChar + "sync.conf";
            try
            {
                _Config = new SyncConfig(ConfigFilename);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Erreur au chargement de la configuration " + ConfigFilename + " : " + e.Message);
                return;
            }

            try
            {
                //Initialisation de l'historique
                _Log = TextWriter.Synchronized(new StreamWriter(ServiceDir + Path.DirectorySeparatorChar + "sync.log", true) { AutoFlush = true });

                //Initialisation du service de surveillance
                if (_Config.Mode == SynchronizationMode.Remote)
                {
                    // Only upload mode watches the folder; download mode relies on the timer
                    // alone.
                    _CommitWatcher = new FileSystemWatcher(_Config.DirToSync);
                    _CommitWatcher.Changed += watcherChanged;
                    _CommitWatcher.Created += watcherChanged;
                    _CommitWatcher.Deleted += watcherChanged;
                    _CommitWatcher.Renamed += watcher_Renamed;
                    _CommitWatcher.IncludeSubdirectories = true;
                    _CommitWatcher.EnableRaisingEvents = true;

                    // One commit runs at startup so changes made while the service was stopped are
                    // pushed.
                    _UpdateThread = new Thread(_Commit);
                    _UpdateThread.Start();
                }
                else
                {
                    _UpdateThread = new Thread(_UpdateDir);
                    _UpdateThread.Start();
                    // Due time 0 fires a pull at once; it waits for the thread above's pull to end.
                    _Timer = new System.Threading.Timer(this.UpdateTimerTick, null, 0, 600000); //Tick tous les 10 minutes
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Erreur au démarrage du service : " + e.Message);
            }
        }

        /// <summary>
        /// e.OldName and e.Name are relative to the watched folder, so they are joined to RemotePath.
        /// </summary>
        void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                using (Session session = new Session())
                {
                    // Connect
                    session.Open(_CreateSessionOptions(_Config));

                    session.MoveFile(_Config.RemotePath + "/" + e.OldName.Replace('\\', '/'), _Config.RemotePath + "/" + e.Name.Replace('\\', '/'));
                }
            }
            catch (Exception E)
            {
                AddLog("Erreur lors du renomage du fichier " + e.OldName + ". " + E.Message);
            }
        }
        
        private void watcherChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Only one commit thread runs at a time; events arriving while it runs collapse
                // into a single rerun flag, so a burst of changes costs at most one extra pass.
                lock (_ReCommitObject)
                {
                    // A thread that is created but not yet started is not Stopped either, so it
                    // only sets the flag. A commit thread past its rerun check has set
                    // _UpdateThread to null.
                    if (_UpdateThread == null || _UpdateThread.ThreadState == System.Threading.ThreadState.Stopped)
                    {
                        _UpdateThread = new Thread(_Commit);
                        _UpdateThread.Start();
                    }
                    else
                    {
                        _ReCommit = true;
                    }
                }
            }
            catch (Exception E)
            {
                AddLog("Erreur lors du démarrage du traitement de synchronisation : " + E.Message);
            }
        }

        /// <summary>
        /// Lance la synchronisation dans le sens Local --> Remote
        /// </summary>
        private void _Commit()
        {
            // Every file in the tree is opened with FileShare.Read, so other writers fail while the
            // upload reads the files; a file that is already open elsewhere for writing makes the
            // whole pass fail.
            List<FileStream> LockedFiles = new List<FileStream>();
            string[] Files;
            FileStream LockedFile;

            try
            {
                //Prend une Mutex sur tous les fichiers du répertoire à envoyer sur le serveur pour éviter les 
                //modifications de fichiers en cours d'envoi
                Files = Directory.GetFiles(_Config.DirToSync, "*.*", SearchOption.AllDirectories); 
                foreach (String file in Files)
                {
                    LockedFile = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    LockedFiles.Add(LockedFile);
                }

                _StartCommit();

                _UnlockFiles(LockedFiles);

            }
            catch (Exception E)
            {
                AddLog("Erreur lors de l'envoi des fichiers. " + E.Message);
                // A failed pass always schedules a retry, after the 15 second pause below.
                lock (_ReCommitObject)
                {
                    _ReCommit = true;
                }
                _UnlockFiles(LockedFiles);
                Thread.Sleep(15000); //Sommeil de 15 secondes au cas où ce soit une erreur de communication lors de la synchro.
            }

            // The rerun check happens after unlocking, so changes noticed during the pass start a
            // fresh thread, unless OnStop has removed the watcher; the current thread then ends,
            // and a later change starts a new one.
            lock (_ReCommitObject)
            {
                if (_ReCommit && _CommitWatcher != null)
                {
                    _ReCommit = false;
                    _UpdateThread = new Thread(_Commit);
                    _UpdateThread.Start();
                }
                else
                {
                    _UpdateThread = null;
                }
            }
        }

        /// <summary>
        /// Lance la synchronisation dans le sens Local --> Remote
        /// WinSCP
        /// </summary>
        private void _StartCommit()
        {
            using (Session session = new Session())
            {
                // Connect
                session.Open(_CreateSessionOptions(_Config));
                
                try
                {
                    // Throws when the folder already exists, which is why the error is ignored.
                    session.CreateDirectory(_Config.RemotePath);
                }
                catch
                {
                    //Exception on doit l'avoir déjà. Ne rien faire.
                }

                TransferOptions options = new TransferOptions();
                options.FileMask = _Config.FileMask;
                // Remote mode uploads local to remote; the two true arguments remove files missing
                // on the source side and preview nothing.
                SynchronizationResult res =
                        session.SynchronizeDirectories(
                            SynchronizationMode.Remote, _Config.DirToSync, _Config.RemotePath, true, true,
                            SynchronizationCriteria.Time | SynchronizationCriteria.Size, options);
                
                // Success is only logged when no file failed; any failure is logged per file
                // without throwing, so no retry follows.
                if (res.Failures.Count > 0)
                {                   
                    foreach (SessionRemoteException failure in res.Failures)
                    {
                        AddLog("Erreur lors de la propagation : " + failure.Message);
                    }
                }
                else
                {
                    AddLog("Propagation terminée avec succès. " + res.Uploads.Count.ToString() + " fichiers envoyés");
                }
            }
        }

        /// <summary>
        /// Libère les fichiers Locked pour qu'ils puissent servir de nouveau.
        /// </summary>
        /// <param name="LockedFiles"></param>
        private void _UnlockFiles(List<FileStream> LockedFiles)
        {
            // Safe to call twice: the list is cleared, so a second call closes nothing.
            foreach (FileStream fs in LockedFiles)
            {
                fs.Close();
            }
            LockedFiles.Clear();
        }

        protected override void OnCustomCommand(int command)
        {
            // Custom commands must lie in 128 to 255; 128 starts an upload as a change does, or
            // pulls at once on the service control thread.
            if (command == 128 && _Log != null)
            {
                if (_Config.Mode == SynchronizationMode.Remote)
                {
                    watcherChanged(this, null);
                }
                else
                {
                    _UpdateDir();
                }
            }
        }

        /// <summary>
        /// Lance la synchronisation dans le sens Remote --> Local
        /// </summary>
        /// <param name="stateInfo"></param>
        private void UpdateTimerTick(object stateInfo)
        {
            _UpdateDir();
        }

        /// <summary>
        /// Lance la synchronisation dans le sens Remote --> Local
        /// WinSCP
        /// </summary>
        private void _UpdateDir()
        {
            lock (_UpdateDirObject)
            {
                try
                {
                    using (Session session = new Session())
                    {
                        //Connect
                        session.Open(_CreateSessionOptions(_Config));

                        TransferOptions options = new TransferOptions();
                        options.FileMask = _Config.FileMask;
                        // Local mode downloads remote to local and deletes local files missing on the
                        // server; success is only logged when no file failed.
                        SynchronizationResult res =
                            session.SynchronizeDirectories(
                                SynchronizationMode.Local, _Config.DirToSync, _Config.RemotePath, true, true,
                                SynchronizationCriteria.Time | SynchronizationCriteria.Size, options);

                        if (res.Failures.Count > 0)
                        {
                            foreach (SessionRemoteException failure in res.Failures)
                            {
                                AddLog("Erreur à la récupération des fichiers. " + failure.Message);
                            }
                        }
                        else
                        {
                            AddLog("Synchronisation terminée avec succès.");
                        }
                    }
                }
                catch (Exception e)
                {
                    AddLog("Erreur à la récupération des fichiers. " + e.Message);
                }
            }
        }

        /// <summary>
        /// Crée les options de connexion SFTP à partir de la configuration
        /// </summary>
        /// <param name="Config"></param>
        private static SessionOptions _CreateSessionOptions(SyncConfig Config)
        {
            SessionOptions options = new SessionOptions();
            options.Protocol = Protocol.Sftp;
            options.HostName = Config.Host;
            options.UserName = Config.RemoteUser;
            options.SshHostKeyFingerprint = Config.HostKeyFingerprint;
            options.SshPrivateKeyPath = Config.KeyPath;
            return options;
        }

        protected override void OnStop()
        {
            if (_Log == null)
            {
                return;
            }
            if (_Config.Mode == SynchronizationMode.Remote)
            {
                // Set without the lock; a commit already running starts no new thread once the
                // watcher below is gone.
                _ReCommit = false;
                //Suppression du Watcher
                _CommitWatcher.EnableRaisingEvents = false;
                _CommitWatcher.Changed -= watcherChanged;
                _CommitWatcher.Created -= watcherChanged;
                _CommitWatcher.Deleted -= watcherChanged;
                _CommitWatcher.Renamed -= watcher_Renamed;
                _CommitWatcher.Dispose();
                lock (_ReCommitObject)
                {
                    _CommitWatcher = null;
                }

                //Sommeil et attente de la fin du thread d'écriture
                Thread.Sleep(1000);
            }
            else
            {
                // Dispose(WaitHandle) signals once any running callback has finished, so the log
                // is not closed under an active pull.
                AutoResetEvent waitHandle = new AutoResetEvent(false);
                _Timer.Dispose(waitHandle);
                waitHandle.WaitOne();
            }
            // The upload thread, or the startup pull in download mode, ends before the log closes;
            // an upload thread past its rerun check has already set this to null.
            _UpdateThread?.Join();

            _Log.Flush();
            _Log.Close();
        }
    }
}
