/*
 * Checks signed license and trial tokens offline. A token is a base64url JSON payload and an
 * Ed25519 signature over those payload bytes, joined by a dot. The payload's kid selects the
 * public key, and after the signature verifies, the fields must match this product, version and
 * device. TrialAccess then turns paid, trial and online-check state into a single allow or deny.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace PishuVsluh.Services;
public sealed class LicensePayload
{
 [JsonPropertyName("v")] public int V { get; set; } [JsonPropertyName("kid")] public string Kid { get; set; } = "";
 [JsonPropertyName("licenseId")] public string LicenseId { get; set; } = "";
 [JsonPropertyName("product")] public string Product { get; set; } = "";
 [JsonPropertyName("majorVersion")] public int MajorVersion { get; set; }
 [JsonPropertyName("perpetual")] public bool Perpetual { get; set; }
 [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
 [JsonPropertyName("test")] public bool Test { get; set; }
}
public sealed class TrialPayload
{
 [JsonPropertyName("v")] public int V { get; set; } [JsonPropertyName("kind")] public string Kind { get; set; } = "";
 [JsonPropertyName("kid")] public string Kid { get; set; } = ""; [JsonPropertyName("product")] public string Product { get; set; } = "";
 [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
 [JsonPropertyName("startedAt")] public double StartedAt { get; set; }
 [JsonPropertyName("expiresAt")] public double ExpiresAt { get; set; }
 [JsonPropertyName("serverNow")] public double ServerNow { get; set; }
 [JsonPropertyName("test")] public bool Test { get; set; }
}
public static class LicenseValidation
{
    public static byte[]? Base64Url(string value)
    {
        var raw = value.Replace('-','+').Replace('_','/');
        // Restores stripped padding: a length of 3 gives (4-3)%4 = 1 '=', a length of 4 gives
        // none.
        var padding = (4 - raw.Length % 4) % 4;
        try { return Convert.FromBase64String(raw + new string('=', padding)); }
        catch { return null; }
    }
    /// <summary>
    /// Any exception while building or running the signer, such as a malformed key, counts as a
    /// failed check.
    /// </summary>
    public static bool VerifyEd25519(byte[] payload, byte[] signature, byte[] publicKey)
    { try { var v = new Ed25519Signer(); v.Init(false, new Ed25519PublicKeyParameters(publicKey, 0)); v.BlockUpdate(payload,0,payload.Length); return v.VerifySignature(signature); } catch { return false; } }
    public static LicensePayload? Decode(string token, string device, IReadOnlyDictionary<string,byte[]> keys, bool allowTest)
    {
        // Exactly one dot and fewer than 4096 characters are required before any decoding.
        var parts=token.Split('.'); if(parts.Length!=2 || token.Length>=4096) return null;
        var bytes=Base64Url(parts[0]); var sign=Base64Url(parts[1]); if(bytes==null||sign==null) return null;
        LicensePayload? p; try { p=JsonSerializer.Deserialize<LicensePayload>(bytes); } catch { return null; }
        if(p==null || string.IsNullOrEmpty(p.Kid) || !keys.TryGetValue(p.Kid,out var key)) return null;
        // Verifies the decoded bytes as received rather than a re-serialised payload, so any
        // change to the JSON text breaks the signature.
        if(!VerifyEd25519(bytes,sign,key)) return null;
        // Test-marked licenses pass only with allowTest, and the payload must name the calling
        // device.
        if(p.V!=1||p.Product!="pishu-vsluh-1"||p.MajorVersion!=1||!p.Perpetual||p.DeviceId!=device||(p.Test&&!allowTest)) return null;
        return p;
    }
}
public static class TrialValidation
{
    public static TrialPayload? Decode(string token,string device,IReadOnlyDictionary<string,byte[]> keys,bool allowTest)
    {
        var parts=token.Split('.'); if(parts.Length!=2 || token.Length>=4096) return null;
        var bytes=LicenseValidation.Base64Url(parts[0]); var sign=LicenseValidation.Base64Url(parts[1]); if(bytes==null||sign==null) return null;
        TrialPayload? p; try { p=JsonSerializer.Deserialize<TrialPayload>(bytes); } catch { return null; }
        if(p==null || string.IsNullOrEmpty(p.Kid) || !keys.TryGetValue(p.Kid,out var key)) return null;
        if(!LicenseValidation.VerifyEd25519(bytes,sign,key)) return null;
        // Adds checks for the kind, a positive start, an expiry exactly 8.64e7 after the start
        // (exact double comparison) and a server time not before the start.
        if(p.V!=1||p.Kind!="trial"||p.Product!="pishu-vsluh-1"||p.DeviceId!=device||(p.Test&&!allowTest)||p.StartedAt<=0||p.ExpiresAt-p.StartedAt!=8.64e7||p.ServerNow<p.StartedAt) return null;
        return p;
    }
}
public static class TrialAccess
{
    /// <summary>
    /// Unrequired or paid always allows; with an expiry, clockUncertain must be false and now
    /// before it (expiresAt 1000: now 999 allows, now 1000 denies); without one, only a finished
    /// online check with nothing pending allows.
    /// </summary>
    public static bool Allows(bool required,bool paid,bool clockUncertain,double? expiresAt,double now,bool checkedOnline,bool pending)
    { if(!required||paid) return true; if(expiresAt is {} end) return !clockUncertain && now<end; return checkedOnline && !pending; }
}
