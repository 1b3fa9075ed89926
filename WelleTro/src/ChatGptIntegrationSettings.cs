/*
 * Holds the per-user settings for the local MCP bridge and tunnel, stored as JSON in a fixed file
 * under the local application data folder. Load never throws: it falls back to a fresh default
 * instance. Save serializes the current instance as indented JSON, creating the folder first and
 * overwriting the file.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class ChatGptIntegrationSettings
{
    /// <summary>
    /// Only the name of a secret is kept here; no key value is a property of this class.
    /// </summary>
    public const string RuntimeApiKeySecretName = "openai-tunnel-runtime-key";

    [JsonPropertyName("auto_start_bridge")]
    public bool AutoStartBridge { get; set; } = true;

    [JsonPropertyName("auto_start_tunnel")]
    public bool AutoStartTunnel { get; set; }

    [JsonPropertyName("show_embedded_chat_on_start")]
    public bool ShowEmbeddedChatOnStart { get; set; }

    [JsonPropertyName("show_mcp_activity_in_diagnostics")]
    public bool ShowMcpActivityInDiagnostics { get; set; } = true;

    [JsonPropertyName("bridge_port")]
    public int BridgePort { get; set; } = 8765;

    [JsonPropertyName("tunnel_client_path")]
    public string? TunnelClientPath { get; set; }

    [JsonPropertyName("tunnel_profile")]
    public string? TunnelProfile { get; set; } = "welletro";

    [JsonPropertyName("tunnel_id")]
    public string? TunnelId { get; set; }

    [JsonPropertyName("remember_runtime_api_key")]
    public bool RememberRuntimeApiKey { get; set; }

    [JsonIgnore]
    public string McpUrl => $"http://127.0.0.1:{BridgePort}/mcp";

    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxvoTro", "VideoStudio");

    public static string SettingsPath => Path.Combine(SettingsDirectory, "chatgpt-integration.json");

    /// <summary>
    /// A missing file, a read error, malformed JSON or a literal null document each return
    /// defaults. Properties absent from the file keep their initializer values, because
    /// deserialization fills in a newly constructed instance.
    /// </summary>
    public static ChatGptIntegrationSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new ChatGptIntegrationSettings();
            }

            var text = File.ReadAllText(SettingsPath);
            return System.Text.Json.JsonSerializer.Deserialize<ChatGptIntegrationSettings>(
                text,
                FcJson.Options) ?? new ChatGptIntegrationSettings();
        }
        catch
        {
            return new ChatGptIntegrationSettings();
        }
    }

    /// <summary>
    /// Unlike Load, failures in creating the folder or writing the file propagate to the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(SettingsDirectory);
        // Copying the shared options leaves FcJson.Options unchanged while adding indentation for
        // this write only.
        var options = new System.Text.Json.JsonSerializerOptions(FcJson.Options)
        {
            WriteIndented = true
        };
        File.WriteAllText(
            SettingsPath,
            System.Text.Json.JsonSerializer.Serialize(this, options));
    }
}
