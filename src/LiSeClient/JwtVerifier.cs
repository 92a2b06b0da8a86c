/*
 * Checks an ES256-signed JWT offline against embedded public keys and reports the outcome as a
 * coded error string instead of throwing. Verify decodes header and payload, then checks
 * algorithm, key id, expiry, not-before, optional issuer and audience, and the hid claim against a
 * hash of the expected hardware id, returning at the first failure. The ECDSA signature over the
 * header.payload text is checked last, so a valid result needs every earlier check to pass too.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AutoSync.LiSeClient;

/// <summary>
/// Valid is true only with a null Error; each failure carries a code, sometimes with detail in
/// parentheses.
/// </summary>
public sealed record JwtVerifyResult(bool Valid, string? Error);

public static class JwtVerifier
{
    /// <summary>
    /// DER SubjectPublicKeyInfo keys chosen by the header's kid with case-sensitive lookup; an
    /// unlisted kid fails before any signature work.
    /// </summary>
    private static readonly Dictionary<string, byte[]> PublicKeysSpkiDer =
        new(StringComparer.Ordinal)
        {
            ["k2026_01"] = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYi0Ei4XSTfm+ETt63kTMpZYWmrouSIjm85vyA444jV7m9rZ0cXY3zPOhVJX5q1pZ7rfzTgifK5lAL0hgG3fupg=="),
            ["k2026_02"] = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5luapaR6BG7icJTf5YRR65zUWpdpjG6/YQ5QHBYc5apoWyn8uQgEhtit26ORDXPSyremDL3t2Ul7rfvq1nf04Q==")
        };

    public static JwtVerifyResult Verify(
        string jwt,
        DateTimeOffset nowUtc,
        string? expectedHwid,
        string? expectedIssuer = null,
        string? expectedAudience = null,
        TimeSpan? clockSkew = null)
    {
        // Skew widens both the exp and nbf windows.
        var skew = clockSkew ?? TimeSpan.FromMinutes(2);

        if (string.IsNullOrWhiteSpace(jwt))
            return new JwtVerifyResult(false, "JWT_TOKEN_EMPTY");

        // Split keeps empty segments, so a token ending in a dot still has three parts and fails
        // later on signature length 0.
        var parts = jwt.Split('.');
        if (parts.Length != 3)
            return new JwtVerifyResult(false, "JWT_FORMAT_INVALID (expected 3 parts)");

        if (!TryDecodeJson(parts[0], out var header))
            return new JwtVerifyResult(false, "JWT_HEADER_INVALID_JSON");

        if (!TryDecodeJson(parts[1], out var payload))
            return new JwtVerifyResult(false, "JWT_PAYLOAD_INVALID_JSON");

        var alg = GetString(header, "alg");
        if (!string.Equals(alg, "ES256", StringComparison.Ordinal))
            return new JwtVerifyResult(false, $"JWT_ALG_UNSUPPORTED ({alg ?? "null"})");

        var kid = GetString(header, "kid");
        if (string.IsNullOrWhiteSpace(kid))
            return new JwtVerifyResult(false, "JWT_KID_MISSING");

        if (!PublicKeysSpkiDer.TryGetValue(kid, out var pubDer))
            return new JwtVerifyResult(false, $"JWT_KID_UNKNOWN ({kid})");

        // exp
        if (!TryGetNumericDate(payload, "exp", out var expEpochSeconds))
            return new JwtVerifyResult(false, "JWT_EXP_MISSING_OR_INVALID");

        var exp = DateTimeOffset.FromUnixTimeSeconds(expEpochSeconds);
        // Example with the default skew: exp=1000 s; at now=1119 s, 999 < 1000 so still valid; at
        // now=1120 s, 1000 >= 1000 so expired.
        if (nowUtc - skew >= exp)
            return new JwtVerifyResult(false, "JWT_EXPIRED");

        // nbf (optional)
        if (TryGetNumericDate(payload, "nbf", out var nbfEpochSeconds))
        {
            var nbf = DateTimeOffset.FromUnixTimeSeconds(nbfEpochSeconds);
            // A missing or non-numeric nbf is skipped, not rejected.
            if (nowUtc + skew < nbf)
                return new JwtVerifyResult(false, "JWT_NOT_YET_VALID (nbf)");
        }

        // issuer/audience: only validate if provided
        if (!string.IsNullOrWhiteSpace(expectedIssuer))
        {
            // A missing iss becomes empty and never matches a non-blank expected issuer; both
            // sides are trimmed but case must match.
            var iss = GetString(payload, "iss")?.Trim() ?? "";
            if (!string.Equals(iss, expectedIssuer.Trim(), StringComparison.Ordinal))
                return new JwtVerifyResult(false, "JWT_ISSUER_MISMATCH");
        }

        if (!string.IsNullOrWhiteSpace(expectedAudience))
        {
            if (!AudienceMatches(payload, expectedAudience.Trim()))
                return new JwtVerifyResult(false, "JWT_AUDIENCE_MISMATCH");
        }

        // HWID binding: hid must equal lowercase hex sha256(upper(expectedHwid))
        var expectedHid = ComputeServerHwidHash(expectedHwid);
        var hid = GetString(payload, "hid");

        if (string.IsNullOrWhiteSpace(hid))
            return new JwtVerifyResult(false, "JWT_HID_MISSING");

        // Case is ignored, so uppercase hex in hid also matches the lowercase expected hash.
        if (!string.Equals(hid.Trim(), expectedHid, StringComparison.OrdinalIgnoreCase))
            return new JwtVerifyResult(false, "JWT_HID_MISMATCH");

        // Signature: ES256 => ECDSA P-256 + SHA256 over (header.payload), signature=64 bytes IEEE P1363.
        var signingInput = parts[0] + "." + parts[1];

        byte[] signature;
        try
        {
            signature = Base64UrlDecode(parts[2]);
        }
        catch
        {
            return new JwtVerifyResult(false, "JWT_SIGNATURE_BASE64URL_INVALID");
        }

        // P1363 for P-256 is r and s as two 32-byte values; DER-encoded signatures have other
        // lengths and stop here.
        if (signature.Length != 64)
            return new JwtVerifyResult(false, $"JWT_SIGNATURE_LENGTH_INVALID ({signature.Length}, expected 64)");

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(pubDer, out _);

            // The signed bytes are the received base64url segments joined by a dot, not re-encoded
            // JSON, so the token text must stay exactly as received.
            var ok = ecdsa.VerifyData(
                Encoding.ASCII.GetBytes(signingInput),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            return ok ? new JwtVerifyResult(true, null) : new JwtVerifyResult(false, "JWT_BAD_SIGNATURE");
        }
        catch (CryptographicException ex)
        {
            return new JwtVerifyResult(false, $"JWT_CRYPTO_ERROR: {ex.Message}");
        }
        catch (Exception ex)
        {
            return new JwtVerifyResult(false, $"JWT_VERIFY_FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null only when the property is absent; JSON null, objects and arrays come back as
    /// raw text such as "null".
    /// </summary>
    private static string? GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => v.GetRawText()
            }
            : null;

    private static bool TryDecodeJson(string b64url, out JsonElement root)
    {
        root = default;
        try
        {
            var bytes = Base64UrlDecode(b64url);
            var json = Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            // Clone detaches the root from the document so it stays usable after doc is disposed.
            root = doc.RootElement.Clone();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string; fractional numbers fail TryGetInt64 and count as
    /// missing.
    /// </summary>
    private static bool TryGetNumericDate(JsonElement payload, string name, out long seconds)
    {
        seconds = 0;
        if (!payload.TryGetProperty(name, out var v))
            return false;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out seconds))
            return true;

        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out seconds))
            return true;

        return false;
    }

    /// <summary>
    /// aud may be a string or an array; the array matches if any string element equals the expected
    /// value after trimming.
    /// </summary>
    private static bool AudienceMatches(JsonElement payload, string expectedAudience)
    {
        if (!payload.TryGetProperty("aud", out var aud))
            return false;

        if (aud.ValueKind == JsonValueKind.String)
            return string.Equals(aud.GetString()?.Trim(), expectedAudience, StringComparison.Ordinal);

        if (aud.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in aud.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String &&
                    string.Equals(item.GetString()?.Trim(), expectedAudience, StringComparison.Ordinal))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null hwid hashes the empty string; " abc " is hashed as "ABC" and returned as 64 lowercase
    /// hex characters.
    /// </summary>
    private static string ComputeServerHwidHash(string? hwid)
    {
        var normalized = (hwid ?? "").Trim().ToUpperInvariant();
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// Restores standard base64: "abc" (length 3) becomes "abc=", length 2 gets "==", length 0 mod
    /// 4 needs none, and remainder 1 makes FromBase64String throw.
    /// </summary>
    private static byte[] Base64UrlDecode(string b64url)
    {
        var s = b64url.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
