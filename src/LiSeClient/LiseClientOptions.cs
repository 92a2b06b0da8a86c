using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AutoSync.LiSeClient
{
    /// <summary>
    /// Configuration of the LiSe license validation server.
    /// </summary>
    public sealed class LiSeGateOptions
    {
        /// <summary>
        /// LiSe appservice root, e.g. https://localhost:8080
        /// </summary>
        public Uri BaseUri { get; init; } = new("https://localhost:8080");

        /// <summary>
        /// Application ID on the serverside, maintained manually. If left blank, use the executing assembly name.
        /// </summary>
        public string AppId { get; init; } = "";

        /// <summary>
        /// Application name shown at the top of the UI. If left blank, use AssemblyProduct or the executive assembly name.
        /// </summary>
        public string AppName { get; init; } = "";

        /// <summary>
        /// Current client version reported to LiSe. If left blank, it is read from the executing assembly AssemblyInformationalVersion.
        /// </summary>
        public string AppVersion { get; init; } = "";

        /// <summary>
        /// HTTP timeout.
        /// </summary>
        public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(7);

        /// <summary>
        /// Fallback order is AppName, then AssemblyProduct, then the assembly name, then
        /// "Application".
        /// </summary>
        internal string EffectiveAppName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AppName)) return AppName.Trim();
                Assembly? asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string? product = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                return !string.IsNullOrWhiteSpace(product)
                    ? product.Trim()
                    : asm.GetName().Name ?? "Application";
            }
        }

        /// <summary>
        /// AppId must match the validation API app_id.
        /// </summary>
        internal string EffectiveAppId
        {
            get
            {
                // Whatever this resolves to also names the license folder, so changing AppId
                // points the store at a different file and the saved key is no longer found.
                if (!string.IsNullOrWhiteSpace(AppId)) return AppId.Trim();
                Assembly? asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                return asm.GetName().Name ?? "app";
            }
        }

        internal string EffectiveAppVersion
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AppVersion)) return AppVersion.Trim();
                Assembly? asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    // Remove the +buildmeta tail (SemVer metadata) to prevent the server from treating it as short versions.
                    string v = info.Trim();
                    // A plus sign at index 0 is kept as is because plus > 0 is required; for
                    // example "1.4.2+abc123" gives "1.4.2".
                    int plus = v.IndexOf('+');
                    return plus > 0 ? v[..plus] : v;
                }

                // This is reached when there is no informational version; an assembly without a
                // Version gives "0.0.0".
                return asm.GetName().Version?.ToString() ?? "0.0.0";
            }
        }
    }

    /// <summary>
    /// Return value of a single verification / activation (UI does not pop up in /validate or /activate).
    /// </summary>
    public sealed record LiSeAuthResult(bool Success, string Message);

    /// <summary>
    /// Software startup license verification.
    /// First validates the license saved locally in <c>%APPDATA%\LiSe\{appId}\license.json</c> via <c>/validate</c>;
    /// on failure the activation UI asks for a key, which is tried with <c>/validate</c> and then <c>/activate</c>.
    /// A key that passes is saved locally (DPAPI).
    /// </summary>
    public static class LiSeGate
    {
        /// <summary>
        /// Startup license verification entrance. <paramref name="showActivationUiAsync" /> shows the activation window
        /// to provide a license key or activation code.
        /// </summary>
        public static Task<bool> EnsureValidAsync(
            LiSeGateOptions opt,
            Func<Task<string?>> showActivationUiAsync,
            CancellationToken ct = default)
        {
            if (showActivationUiAsync is null)
                throw new ArgumentNullException(nameof(showActivationUiAsync));

            // This adapts the parameterless callback; the app name passed by the loop is dropped.
            return EnsureValidAsync(opt, _ => showActivationUiAsync(), ct);
        }

        public static async Task<bool> EnsureValidAsync(
            LiSeGateOptions opt,
            Func<string?, Task<string?>> showActivationUiAsync,
            CancellationToken ct = default)
        {
            if (opt is null) throw new ArgumentNullException(nameof(opt));
            if (showActivationUiAsync is null) throw new ArgumentNullException(nameof(showActivationUiAsync));

            string appId = opt.EffectiveAppId;
            string appName = opt.EffectiveAppName;
            string appVersion = opt.EffectiveAppVersion;
            // The HWID is sent with every request and is also the value the returned token must
            // match in JwtVerifier.
            string hwid = HwidProvider.GetHwid();

            using var http = new HttpClient
            {
                BaseAddress = opt.BaseUri,
                Timeout = opt.Timeout
            };

            // 1) Validate the locally saved license key.
            string? stored = LicenseStore.TryLoad(appId);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                // A stored key that fails is not deleted; it stays on disk and is tried again on
                // the next start.
                if (await TryValidateFlowAsync(http, appId, appVersion, stored, hwid, ct).ConfigureAwait(false))
                    return true;
            }

            // 2) Ask for a key until it is accepted or the dialog is cancelled.
            while (true)
            {
                // Cancellation is only checked between prompts; a dialog that is already open is
                // not closed by the token.
                ct.ThrowIfCancellationRequested();

                string? typed = await showActivationUiAsync(appName);
                // An empty or whitespace result, which is what a cancelled dialog returns, ends
                // the gate with false instead of looping.
                if (string.IsNullOrWhiteSpace(typed)) return false;
                typed = typed.Trim();

                // An existing license key: validate it.
                if (await TryValidateFlowAsync(http, appId, appVersion, typed, hwid, ct).ConfigureAwait(false))
                {
                    // The trimmed text is saved, so the next start validates exactly what the
                    // server accepted.
                    LicenseStore.Save(appId, typed);
                    return true;
                }

                // Otherwise try it as an activation code.
                if (await TryActivateFlowAsync(http, appId, appVersion, typed, hwid, ct).ConfigureAwait(false))
                {
                    LicenseStore.Save(appId, typed);
                    return true;
                }
            }
        }
        /// <summary>
        /// Validates or activates a key without any pop-ups, for non-UI scenarios (services/CLI).
        /// Returns <see cref="LiSeAuthResult"/>; a key that passes is saved locally.
        /// </summary>
        public static async Task<LiSeAuthResult> TryActivateOrValidateAsync(
            LiSeGateOptions opt,
            string licenseKey,
            CancellationToken ct = default)
        {
            if (opt is null) throw new ArgumentNullException(nameof(opt));
            if (string.IsNullOrWhiteSpace(licenseKey))
                return new LiSeAuthResult(false, "Please enter a license key.");

            string appId = opt.EffectiveAppId;
            string appVersion = opt.EffectiveAppVersion;
            string hwid = HwidProvider.GetHwid();
            string key = licenseKey.Trim();

            using var http = new HttpClient
            {
                BaseAddress = opt.BaseUri,
                Timeout = opt.Timeout
            };

            // The server saying valid is not enough: a token must be present and pass local
            // verification before the key is saved.
            var resp = await PostAsync(http, "/api/v1/validate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
            if (resp.valid)
            {
                if (string.IsNullOrWhiteSpace(resp.token))
                    return new LiSeAuthResult(false, "Server did not provide a token.");
                var v = JwtVerifier.Verify(resp.token, DateTimeOffset.UtcNow, hwid, expectedAppId: appId);
                if (!v.Valid)
                    return new LiSeAuthResult(false, v.Error ?? "Token invalid.");
                LicenseStore.Save(appId, key);
                return new LiSeAuthResult(true, "License valid.");
            }

            resp = await PostAsync(http, "/api/v1/activate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
            if (!resp.valid)
                return new LiSeAuthResult(false, "Activation failed.");

            if (string.IsNullOrWhiteSpace(resp.token))
                return new LiSeAuthResult(false, "Server did not provide a token.");
            var v2 = JwtVerifier.Verify(resp.token, DateTimeOffset.UtcNow, hwid, expectedAppId: appId);
            if (!v2.Valid)
                return new LiSeAuthResult(false, v2.Error ?? "Token invalid.");
            LicenseStore.Save(appId, key);
            return new LiSeAuthResult(true, "Activation successful.");
        }

        private static async Task<bool> TryValidateFlowAsync(
            HttpClient http,
            string appId,
            string appVersion,
            string key,
            string hwid,
            CancellationToken ct)
        {
            var resp = await PostAsync(http, "/api/v1/validate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
            if (!resp.valid) return false;
            if (string.IsNullOrWhiteSpace(resp.token)) return false;
            var v = JwtVerifier.Verify(resp.token, DateTimeOffset.UtcNow, hwid, expectedAppId: appId);
            return v.Valid;
        }

        private static async Task<bool> TryActivateFlowAsync(
            HttpClient http,
            string appId,
            string appVersion,
            string key,
            string hwid,
            CancellationToken ct)
        {
            var resp = await PostAsync(http, "/api/v1/activate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
            if (!resp.valid) return false;
            if (string.IsNullOrWhiteSpace(resp.token)) return false;
            var v = JwtVerifier.Verify(resp.token, DateTimeOffset.UtcNow, hwid, expectedAppId: appId);
            return v.Valid;
        }

        private static async Task<RespModel> PostAsync(
            HttpClient http,
            string path,
            string appId,
            string appVersion,
            string key,
            string hwid,
            CancellationToken ct)
        {
            var obj = new ReqModel
            {
                license_key = key,
                hwid = hwid,
                app_id = appId,
                app_version = appVersion
            };

            string body = System.Text.Json.JsonSerializer.Serialize(obj, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));

            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // Non-success status codes are mapped to invalid, but network errors and timeouts from
            // PostAsync throw and reach the caller unchanged.
            using var resp = await http.PostAsync(path, content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new RespModel { valid = false };

            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A JSON null body becomes an invalid response; malformed JSON throws instead.
            return System.Text.Json.JsonSerializer.Deserialize<RespModel>(json, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
                   ?? new RespModel { valid = false };
        }

        private sealed class ReqModel
        {
            public string license_key { get; set; } = "";
            public string hwid { get; set; } = "";
            public string app_id { get; set; } = "";
            public string app_version { get; set; } = "";
        }

        private sealed class RespModel
        {
            /// <summary>
            /// refresh_after and expires_at are deserialized but never read by the code here.
            /// </summary>
            public bool valid { get; set; }
            public string? token { get; set; }
            public int? refresh_after { get; set; }
            public string? expires_at { get; set; }
        }

    }
}
