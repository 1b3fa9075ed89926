/*
 * Defines the JSON shapes for persisted per-user license state and a local trial marker, with
 * snake_case keys fixed by JsonPropertyName so stored files keep their names.
 */
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Per-user activation persistence. No key material or hardware identifier is stored.
/// </summary>
internal sealed class WeltetecLicenseState
{
    [JsonPropertyName("format_version")]
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// Each new instance gets a random 32-hex-digit GUID without dashes; deserialization replaces
    /// it when the key is present.
    /// </summary>
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("instance_id")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("license_status")]
    public string LicenseStatus { get; set; } = "";

    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    [JsonPropertyName("variant_id")]
    public int VariantId { get; set; }

    [JsonPropertyName("last_validated_utc")]
    public DateTimeOffset? LastValidatedUtc { get; set; }

    [JsonPropertyName("offline_grace_until_utc")]
    public DateTimeOffset? OfflineGraceUntilUtc { get; set; }

    [JsonPropertyName("last_error")]
    public string LastError { get; set; } = "";
}

/// <summary>
/// Records when a trial started and when it was last seen.
/// </summary>
internal sealed class WeltetecLocalTrialMarker
{
    [JsonPropertyName("started_utc")]
    public DateTimeOffset StartedUtc { get; set; }

    [JsonPropertyName("last_seen_utc")]
    public DateTimeOffset LastSeenUtc { get; set; }
}
