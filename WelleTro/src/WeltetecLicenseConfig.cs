/*
 * Maps the license settings JSON, with snake_case keys bound through JsonPropertyName, and
 * supplies defaults when a key is absent: 24 validation hours, 7 offline grace days, 3 devices, 30
 * trial days.
 */
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// The Lemon Squeezy validation surface must be supplied by the installed build.
/// </summary>
internal sealed class WeltetecLicenseConfig
{
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "unconfigured";

    [JsonPropertyName("store_id")]
    public int StoreId { get; set; }

    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    [JsonPropertyName("variant_ids")]
    public List<int> VariantIds { get; set; } = new();

    [JsonPropertyName("allow_all_product_variants")]
    public bool AllowAllProductVariants { get; set; }

    [JsonPropertyName("checkout_url")]
    public string CheckoutUrl { get; set; } = "";

    [JsonPropertyName("validation_interval_hours")]
    public int ValidationIntervalHours { get; set; } = 24;

    [JsonPropertyName("offline_grace_days")]
    public int OfflineGraceDays { get; set; } = 7;

    [JsonPropertyName("device_limit")]
    public int DeviceLimit { get; set; } = 3;

    [JsonPropertyName("trial_days")]
    public int TrialDays { get; set; } = 30;

    /// <summary>
    /// Needs positive store and product ids plus at least one variant id or the allow-all flag;
    /// JsonIgnore keeps it out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => StoreId > 0 && ProductId > 0
        && (VariantIds.Any() || AllowAllProductVariants);
}
