using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace AutoSyncService.Tests
{
    /// <summary>
    /// Runs the service as mono-service does: in an AppDomain of its own whose entry assembly is a
    /// copy of AutoSyncService.exe, so sync.conf (none when conf is null) and sync.log lie in Dir.
    /// Started on creation, stopped on Dispose, which fails if a sync thread outlives OnStop.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "autosync-service-" + Guid.NewGuid().ToString("N"));
        private readonly AppDomain _domain;
        private readonly Driver _driver;

        public ServiceRun(string conf)
        {
            string bin = Path.GetDirectoryName(new Uri(typeof(ServiceRun).Assembly.CodeBase).LocalPath);
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(bin))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            if (conf != null)
            {
                File.WriteAllText(Path.Combine(Dir, "sync.conf"), conf);
            }
            _domain = AppDomain.CreateDomain("AutoSyncService", null, new AppDomainSetup { ApplicationBase = Dir });
            // Main finds no mono-service and returns; the exe stays the domain's entry assembly.
            _domain.ExecuteAssembly(Path.Combine(Dir, "AutoSyncService.exe"));
            _driver = (Driver)_domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
            _driver.Call("OnStart", new object[] { new string[0] });
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Dir, "sync.log");
                if (!File.Exists(path))
                {
                    return "";
                }
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void CustomCommand(int command)
        {
            _driver.Call("OnCustomCommand", command);
        }

        public void WaitForUploads()
        {
            _driver.WaitForUploads();
        }

        public void Dispose()
        {
            _driver.Stop();
            AppDomain.Unload(_domain);
            Directory.Delete(Dir, true);
        }

        public class Driver : MarshalByRefObject
        {
            private static readonly FieldInfo UpdateThread = typeof(global::AutoSync.AutoSync).GetField("_UpdateThread", BindingFlags.NonPublic | BindingFlags.Instance);
            private readonly global::AutoSync.AutoSync _service = new global::AutoSync.AutoSync();

            public void Call(string method, params object[] args)
            {
                typeof(global::AutoSync.AutoSync).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, args);
            }

            /// <summary>
            /// Waits for the upload thread and the reruns it starts.
            /// </summary>
            public void WaitForUploads()
            {
                Thread thread;
                while ((thread = (Thread)UpdateThread.GetValue(_service)) != null && thread.IsAlive)
                {
                    thread.Join();
                }
            }

            public void Stop()
            {
                Call("OnStop");
                Thread thread = (Thread)UpdateThread.GetValue(_service);
                if (thread != null && thread.IsAlive)
                {
                    throw new InvalidOperationException("A sync thread still runs after OnStop closed the log.");
                }
            }
        }
    }
}
