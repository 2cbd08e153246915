using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Glimp.Services;

/// <summary>Where the in-app updater is on its update-check lifecycle.</summary>
public enum UpdateState
{
    /// <summary>
    /// Idle is the default zero value, before any check has started.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Installing,
    Failed,
}

/// <summary>
/// Hardcoded public key used to verify signed update manifests, as a
/// Base64-DER X.509 SubjectPublicKeyInfo.
/// </summary>
internal static class UpdateKey
{
    /// <summary>
    /// This must match the key that signs update manifests. Changing it requires the matching
    /// private key.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECB6bt8VuAu0KUzxZxE03zVs1CJYu5AuU4MH05DB5LTYYFjg6adeGRZ8GNT3SuYsrGBKhlcW34f6WDFj6IVIB+A==";
}
