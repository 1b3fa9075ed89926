using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// The licence check: reads the config from the installed build's folder and the per-user state
/// from the settings folder, and answers licensed only for a licence that the licence server (Lemon Squeezy's licence API)
/// validated, within the validation interval or the offline grace that the config allows. A key is
/// sent to the server for activation; its answer is recorded in the state file.
/// </summary>
internal sealed class WeltetecLicenseService
{
    /// <summary>
    /// One client is shared by every instance; its 30-second timeout surfaces as a
    /// TaskCanceledException, which ActivateAsync records as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly Uri _server;
    private readonly string _buildDirectory;

    public WeltetecLicenseService(Uri? serverAddress = null, string? buildDirectory = null)
    {
        // The base address must end with a slash, because "activate" is resolved relative to it
        // and would otherwise replace the last path segment.
        _server = serverAddress ?? new Uri("https://api.lemonsqueezy.com/v1/licenses/");
        _buildDirectory = buildDirectory ?? AppContext.BaseDirectory;
    }

    public string ConfigPath => Path.Combine(_buildDirectory, "weltetec-license-config.json");

    /// <summary>
    /// The state lives per user in the settings folder, so every build on the machine reads the
    /// same file; the product and variant checks in GetStatus keep one build's grant from counting
    /// for another product.
    /// </summary>
    public static string StatePath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "weltetec-license-state.json");

    public WeltetecLicenseStatus GetStatus()
    {
        var config = Read<WeltetecLicenseConfig>(ConfigPath) ?? new WeltetecLicenseConfig();
        if (!config.IsConfigured)
            return new(false, false, false, "unconfigured", "This build carries no licence configuration, so no licence can be validated.", null, null, config.CheckoutUrl, config.DeviceLimit);
        var state = Read<WeltetecLicenseState>(StatePath) ?? new WeltetecLicenseState();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A stored validation counts only if it is not dated in the future (a clock set back), is
        // active, and still matches the current config's product and variant, so changing the
        // config voids earlier grants.
        if (state.LastValidatedUtc is not { } validated || validated > now || state.LicenseStatus != "active"
            || state.ProductId != config.ProductId || !VariantAllowed(config, state.VariantId))
        {
            // The last recorded error, such as a refusal or an unreachable server, is shown in
            // place of the generic text.
            string detail = state.LastError.Length > 0 ? state.LastError : "No licence has been validated on this device.";
            return new(true, false, false, state.LicenseStatus.Length > 0 ? state.LicenseStatus : "not_activated", detail, null, null, config.CheckoutUrl, config.DeviceLimit);
        }
        // The grace is recomputed from the config rather than read from the state, so changing
        // OfflineGraceDays affects existing validations.
        var graceUntil = validated.AddDays(config.OfflineGraceDays);
        // Example with a 24-hour interval and 7 days of grace: active up to 24 h after validation,
        // offline grace up to 7 days, expired after that. A grace shorter than the interval never
        // shows, because this check comes first.
        if (now - validated <= TimeSpan.FromHours(config.ValidationIntervalHours))
            return new(true, true, false, "active", $"Licence validated {validated.ToLocalTime():g}.", validated, graceUntil, config.CheckoutUrl, config.DeviceLimit);
        if (now <= graceUntil)
            return new(true, true, true, "offline_grace", $"The licence is due for validation; the offline grace lasts until {graceUntil.ToLocalTime():g}.", validated, graceUntil, config.CheckoutUrl, config.DeviceLimit);
        return new(true, false, false, "expired", $"The last validation ({validated.ToLocalTime():g}) is older than the offline grace allows. Validate the licence key again.", validated, graceUntil, config.CheckoutUrl, config.DeviceLimit);
    }

    /// <summary>
    /// Sends the key to the licence server for activation on this device. A grant is recorded only
    /// when the server activated an active key of the configured store, product and variant; a
    /// refusal clears any earlier validation. When the server cannot be reached, the state keeps
    /// its validation and records the error.
    /// </summary>
    public async Task<WeltetecLicenseStatus> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        var config = Read<WeltetecLicenseConfig>(ConfigPath) ?? new WeltetecLicenseConfig();
        // Without a config the server is not contacted and the state file is left untouched.
        if (!config.IsConfigured)
            return GetStatus();
        var state = Read<WeltetecLicenseState>(StatePath) ?? new WeltetecLicenseState();
        try
        {
            // The device id is sent as the instance name, so the server counts activations per
            // device against the config's device limit.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_server, "activate"))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["license_key"] = licenseKey.Trim(), ["instance_name"] = state.DeviceId })
            };
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await Http.SendAsync(request, cancellationToken);
            // Error responses are parsed too, so the server's own error text can be shown; a body
            // that is not JSON ends in the catch below and keeps the earlier validation.
            var answer = await response.Content.ReadFromJsonAsync<ActivationAnswer>(cancellationToken);
            // The checks run in order: no answer, then a refusal, then an inactive key, then a key
            // of another store, product or variant; the first one that applies gives the message.
            string? refusal = answer is null ? "The licence server sent no answer."
                : !response.IsSuccessStatusCode || !answer.Activated ? (string.IsNullOrWhiteSpace(answer.Error) ? $"The licence server refused the key ({(int)response.StatusCode})." : answer.Error)
                : answer.LicenseKey?.Status != "active" ? $"The licence key is {answer.LicenseKey?.Status ?? "unknown"}."
                : answer.Meta is null || answer.Instance is null || answer.Meta.StoreId != config.StoreId || answer.Meta.ProductId != config.ProductId || !VariantAllowed(config, answer.Meta.VariantId) ? "The licence key belongs to another product."
                : null;
            if (refusal is null)
            {
                var now = DateTimeOffset.UtcNow;
                // The null-forgiving operators hold because a null refusal means Instance and Meta
                // passed the checks above.
                state.InstanceId = answer!.Instance!.Id;
                state.LicenseStatus = "active";
                state.ProductId = answer.Meta!.ProductId;
                state.VariantId = answer.Meta.VariantId;
                state.LastValidatedUtc = now;
                // This value is written for the record only; GetStatus derives the grace from
                // LastValidatedUtc and the config.
                state.OfflineGraceUntilUtc = now.AddDays(config.OfflineGraceDays);
                state.LastError = "";
            }
            else
            {
                // A refusal clears the earlier grant, so GetStatus reports "refused" straight away
                // rather than letting the offline grace run on.
                state.InstanceId = "";
                state.LicenseStatus = "refused";
                state.ProductId = 0;
                state.VariantId = 0;
                state.LastValidatedUtc = null;
                state.OfflineGraceUntilUtc = null;
                state.LastError = "Licence refused: " + refusal;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only network, parse and content-type failures, plus the client timeout, land here,
            // and they keep the earlier validation. A cancellation by the caller propagates, and
            // the state is not written.
            state.LastError = "The licence server could not be reached: " + ex.Message;
        }
        // On first use the settings folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, WriteOptions));
        // The status is read back from disk, so an unreachable server still yields active, grace
        // or expired according to the kept validation.
        return GetStatus();
    }

    /// <summary>
    /// AllowAllProductVariants overrides the variant list; with it off, an empty list allows no
    /// variant.
    /// </summary>
    private static bool VariantAllowed(WeltetecLicenseConfig config, int variantId) =>
        config.AllowAllProductVariants || config.VariantIds.Contains(variantId);

    /// <summary>
    /// A missing file, malformed JSON or a literal null yields null, and callers fall back to
    /// defaults. Other I/O errors propagate.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }
    }

    private sealed class ActivationAnswer
    {
        [JsonPropertyName("activated")] public bool Activated { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("license_key")] public KeyAnswer? LicenseKey { get; set; }
        [JsonPropertyName("instance")] public InstanceAnswer? Instance { get; set; }
        [JsonPropertyName("meta")] public MetaAnswer? Meta { get; set; }
    }

    private sealed class KeyAnswer
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    private sealed class InstanceAnswer
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
    }

    private sealed class MetaAnswer
    {
        [JsonPropertyName("store_id")] public int StoreId { get; set; }
        [JsonPropertyName("product_id")] public int ProductId { get; set; }
        [JsonPropertyName("variant_id")] public int VariantId { get; set; }
    }
}
