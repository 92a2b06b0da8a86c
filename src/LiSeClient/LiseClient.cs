using System;
using System.IO;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutoSync.LiSeClient
{
    /// <summary>
    /// Persists the license key under the current user's roaming AppData (DPAPI-protected).
    /// </summary>
    public static class LicenseStore
    {
        /// <summary>
        /// The folder is created on every call, so both Save and TryLoad can count on the directory
        /// existing; the path is %APPDATA%\LiSe\{appId}\license.json.
        /// </summary>
        static string GetPath(string appId)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LiSe",
                appId);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "license.json");
        }

        public static void Save(string appId, string licenseKey)
        {
            // The message given is the parameter name alone, not a description.
            if (string.IsNullOrWhiteSpace(appId)) throw new ArgumentException(nameof(appId));
            if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException(nameof(licenseKey));

            // DPAPI with CurrentUser scope, so only the same Windows user can read the file back;
            // a copied file or another account makes TryLoad return null.
            var cipher = Protect(licenseKey);
            var obj = new Model { license_key = cipher };
            string json = JsonSerializer.Serialize(obj, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            File.WriteAllText(GetPath(appId), json, Encoding.UTF8);
        }

        /// <summary>Returns null if missing or corrupt.</summary>
        public static string? TryLoad(string appId)
        {
            // Any failure here (bad JSON, bad Base64, DPAPI refusal, IO error) becomes null, and
            // the caller then falls back to asking the user for a key.
            try
            {
                string path = GetPath(appId);
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path, Encoding.UTF8);
                // Web defaults match property names without regard to case; license_key has no
                // uppercase letters, so the JSON key stays license_key.
                Model? m = JsonSerializer.Deserialize<Model>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (string.IsNullOrWhiteSpace(m?.license_key)) return null;
                return Unprotect(m.license_key);
            }
            catch
            {
                return null;
            }
        }

        private static string Protect(string plain)
        {
            var data = Encoding.UTF8.GetBytes(plain);
            var enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }

        private static string Unprotect(string cipher)
        {
            var enc = Convert.FromBase64String(cipher);
            var data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }

        private sealed class Model
        {
            public string license_key { get; set; } = "";
        }
    }

    /// <summary>
    /// LiSe startup and license activation sample logic.
    /// The public platform is the WinForms client, and the business side only needs to call it before startup.
    /// </summary>
    public static class LiSeBootstrap
    {
        /// <summary>Set <c>true</c> once license checks pass; skips repeat prompts on this run.</summary>
        public static bool IsActivatedCached() => _okCached;

        /// <summary>
        /// Builds the LiSe configuration (BaseUrl, AppId, AppName, AppVersion).
        /// You are also allowed to maintain the configuration manually in <see cref="LiSeGateOptions"/>.
        /// </summary>
        public static LiSeGateOptions BuildOptions()
        {
            string baseUrl = "https://license-server.example";
            string appId = "AutoSync";
            string appName = "";
            string appVersion = "";

            return new LiSeGateOptions
            {
                BaseUri = new Uri(baseUrl),
                AppId = appId,
                AppName = appName,
                AppVersion = appVersion
            };
        }

        /// <summary>
        /// This is async void, so exceptions from the check are not observed by any caller; the
        /// result only reaches _okCached.
        /// </summary>
        public static async void DelayedActionsAsync(IWin32Window? owner)
        {
            // owner may be null (no Form param) — EnsureActivatedAsync already handles nullable IWin32Window?
            await Task.Delay(200);

            IWin32Window? licenceOwner = owner;

            // This passes useSessionCache as true by default, so once it succeeds, later calls
            // return early at the cache check.
            _okCached = await EnsureActivatedAsync(licenceOwner);
        }

        /// <param name="owner">The modal parent of the form, usually passed by the panel /dialog.</param>
        public static async Task<bool> EnsureActivatedAsync(
            IWin32Window? owner,
            CancellationToken ct = default,
            bool useSessionCache = true)
        {
            if (useSessionCache && _okCached) return true;

            LiSeGateOptions opt = BuildOptions();
            bool ok = await LiSeGate.EnsureValidAsync(
                opt,
                showActivationUiAsync: _ =>
                {
                    // The dialog is shown through Invoke when a Control owner needs it, so it is
                    // created on the owner's UI thread; with a null or non-Control owner it runs
                    // on the calling thread.
                    if (owner is Control c && c.InvokeRequired)
                        return Task.FromResult(c.Invoke(() => ShowDialogInternal(owner, opt)));

                    return Task.FromResult(ShowDialogInternal(owner, opt));
                },
                ct: ct);

            // A failure never clears a cached success; ResetSessionCache or useSessionCache=false
            // is how a real check is forced.
            if (ok && useSessionCache) _okCached = true;

            return ok;
        }

        static string? ShowDialogInternal(IWin32Window? owner, LiSeGateOptions opt)
        {
            using var f = new LicenseForm(opt);
            return f.ShowDialog(owner) == DialogResult.OK ? f.LicenseKey : null;
        }

        /// <summary>
        /// This only reads the cache and never contacts the server, so it returns false until an
        /// EnsureActivatedAsync call has succeeded on this run.
        /// </summary>
        public static bool CheckLicense()
        {
            if (IsActivatedCached())
                return true;

            Utils.MessageHandler.DisplayWarningBox(
               "Trial Mode",
               "You are running AutoSync in Trial Mode. Please activate your license to unlock all features.");

            return false;
        }

        /// <param name="useSessionCache">
        /// If <c>false</c>, ignores and does not update the process-level success cache — use after auth failures to force a real check.
        /// </param>
        public static Task<bool> EnsureActivatedAsync(
            CancellationToken ct = default,
            bool useSessionCache = true)
        {
            return EnsureActivatedAsync(owner: null, ct, useSessionCache);
        }

        /// <summary>Clears the "verified this process" flag (next <see cref="EnsureActivatedAsync"/> may hit the network again).</summary>
        public static void ResetSessionCache() => _okCached = false;

        /// <summary>
        /// Marked volatile because it is written after awaits, possibly from other threads, and
        /// read from UI code.
        /// </summary>
        private static volatile bool _okCached;
    }
}
