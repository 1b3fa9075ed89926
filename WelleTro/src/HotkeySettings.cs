using Keys = WelleTro.HotkeyKeys;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Persists the user's keyboard accelerator preferences and computes the
/// effective (default plus customized) accelerator map.
/// </summary>
public sealed class HotkeySettings
{
    public static string SettingsPath =>
        Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "hotkeys.json");

    /// <summary>
    /// When true, assigned shortcuts take precedence over application shortcuts.
    /// Default is true.
    /// </summary>
    [JsonPropertyName("override_application_shortcuts_when_assigned")]
    public bool OverrideApplicationShortcutsWhenAssigned { get; set; } = true;

    /// <summary>User assigned key assignments keyed by action identifier.</summary>
    [JsonPropertyName("bindings")]
    public Dictionary<string, int> Bindings { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Actions whose built in default accelerator has been disabled.</summary>
    [JsonPropertyName("disabled_defaults")]
    public HashSet<string> DisabledDefaults { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("settings_version")]
    public int SettingsVersion { get; set; } = 2;

    /// <summary>
    /// Built in default accelerators.
    /// </summary>
    public static IReadOnlyDictionary<string, int> DefaultBindings { get; } =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["project.open.project"] = (int)(Keys.Control | Keys.O),
            ["project.save"] = (int)(Keys.Control | Keys.S),
            ["sources.download.full"] = (int)(Keys.Control | Keys.D),
            ["help.video.studio.help.f1"] = (int)Keys.F1
        };

    /// <summary>Older action identifiers mapped to their current identifiers.</summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["workflow.download.sources"] = "sources.download.full",
            ["workflow.check.source.availability"] = "sources.check.availability",
            ["workflow.create.scene.analysis"] = "sources.scene.analysis.timeline"
        };

    public static HotkeySettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new HotkeySettings();
            }
            var settings = JsonSerializer.Deserialize<HotkeySettings>(
                File.ReadAllText(SettingsPath), FcJson.Options) ?? new HotkeySettings();
            settings.Bindings ??= new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            // JSON deserialization builds the dictionary with the default ordinal comparer, so it
            // is rebuilt case-insensitively; a file holding keys that differ only in case makes
            // this constructor throw, which falls to the catch and resets to defaults.
            settings.Bindings = new Dictionary<string, int>(
                settings.Bindings,
                StringComparer.OrdinalIgnoreCase);
            settings.DisabledDefaults ??= new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // Rebuilt for the same reason as Bindings; duplicates differing only in case collapse
            // silently here rather than throwing.
            settings.DisabledDefaults = new HashSet<string>(
                settings.DisabledDefaults,
                StringComparer.OrdinalIgnoreCase);
            // Older identifiers are moved to their current names. A binding already stored under
            // the new name wins over the legacy one, and the legacy entry is removed either way so
            // it is not saved again.
            foreach (var alias in LegacyAliases)
            {
                if (settings.Bindings.TryGetValue(alias.Key, out var legacyAccelerator))
                {
                    if (!settings.Bindings.ContainsKey(alias.Value))
                    {
                        settings.Bindings[alias.Value] = legacyAccelerator;
                    }
                    settings.Bindings.Remove(alias.Key);
                }
                // A disabled legacy default stays disabled under its new identifier.
                if (settings.DisabledDefaults.Remove(alias.Key))
                {
                    settings.DisabledDefaults.Add(alias.Value);
                }
            }
            return settings;
        }
        catch
        {
            return new HotkeySettings();
        }
    }

    public HotkeySettings Clone()
    {
        return new HotkeySettings
        {
            OverrideApplicationShortcutsWhenAssigned = OverrideApplicationShortcutsWhenAssigned,
            Bindings = new Dictionary<string, int>(Bindings, StringComparer.OrdinalIgnoreCase),
            DisabledDefaults = new HashSet<string>(
                DisabledDefaults,
                StringComparer.OrdinalIgnoreCase),
            SettingsVersion = SettingsVersion
        };
    }

    /// <summary>
    /// Loads persisted accelerator settings with the effective accelerators
    /// formatted as display strings.
    /// </summary>
    public static (bool Override, Dictionary<string, string> Bindings) LoadFormattedBindings()
    {
        var settings = Load();
        var bindings = BuildEffectiveBindings(settings)
            .ToDictionary(
                pair => pair.Key,
                pair => Format((Keys)pair.Value),
                StringComparer.OrdinalIgnoreCase);
        return (settings.OverrideApplicationShortcutsWhenAssigned, bindings);
    }

    public void Save()
    {
        // The version is stamped on every save, so any file written by this code records version 2
        // whatever was loaded.
        SettingsVersion = 2;
        Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
        File.WriteAllText(
            SettingsPath,
            JsonSerializer.Serialize(
                this,
                new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
    }

    /// <summary>
    /// The effective accelerator map: every default that has not been disabled,
    /// overlaid with the user's explicit bindings.
    /// </summary>
    public static Dictionary<string, int> BuildEffectiveBindings(HotkeySettings settings)
    {
        var effective = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Defaults are laid down first and user bindings second, so a custom binding for an action
        // replaces its default even when that default is also disabled.
        foreach (var pair in DefaultBindings)
        {
            if (!settings.DisabledDefaults.Contains(pair.Key))
            {
                effective[pair.Key] = pair.Value;
            }
        }
        foreach (var pair in settings.Bindings)
        {
            effective[pair.Key] = pair.Value;
        }
        return effective;
    }

    /// <summary>
    /// The effective accelerator for a single action, or null when the action
    /// has no accelerator (no default, customized, or disabled).
    /// </summary>
    public static int? EffectiveBinding(HotkeySettings settings, string actionId)
    {
        // Same precedence as BuildEffectiveBindings: a custom binding is returned even when the
        // action's default is listed as disabled.
        if (settings.Bindings.TryGetValue(actionId, out var customized))
        {
            return customized;
        }
        if (!settings.DisabledDefaults.Contains(actionId)
            && DefaultBindings.TryGetValue(actionId, out var builtIn))
        {
            return builtIn;
        }
        return null;
    }

    public static int? GetDefaultBinding(string actionId)
    {
        return DefaultBindings.TryGetValue(actionId, out var builtIn) ? builtIn : null;
    }

    /// <summary>
    /// Combines the key code and modifier parts of a WinForms key value.
    /// </summary>
    public static Keys Normalize(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        var modifiers = keyData & Keys.Modifiers;
        return key | modifiers;
    }

    /// <summary>
    /// Whether a normalized key/modifier combination is eligible to be a
    /// binding. A function key (F1 through F24) is assignable on its own; any
    /// other key must carry at least one modifier so ordinary typing can never
    /// be captured. Pure modifier presses are never assignable.
    /// </summary>
    public static bool IsAssignable(Keys keyData)
    {
        var normalized = Normalize(keyData);
        var key = normalized & Keys.KeyCode;
        // Menu is the Alt key's code; a press of Ctrl, Shift or Alt alone carries no real key and
        // is rejected.
        if (key == Keys.None
            || key == Keys.ControlKey
            || key == Keys.ShiftKey
            || key == Keys.Menu)
        {
            return false;
        }

        var modifiers = normalized & Keys.Modifiers;
        if (modifiers != Keys.None)
        {
            return true;
        }

        // With no modifier only F1 to F24 pass; for example Keys.A is refused but Ctrl+A and plain
        // F5 are accepted.
        return key >= Keys.F1 && key <= Keys.F24;
    }

    /// <summary>
    /// Displays a normalized key and modifier combination as text.
    /// </summary>
    public static string Format(Keys keyData)
    {
        var normalized = Normalize(keyData);
        var parts = new List<string>();

        // Modifiers are written in a fixed Ctrl, Alt, Shift order, so Keys.Shift | Keys.Control |
        // Keys.S prints as "Ctrl+Shift+S".
        if ((normalized & Keys.Control) == Keys.Control) parts.Add("Ctrl");
        if ((normalized & Keys.Alt) == Keys.Alt) parts.Add("Alt");
        if ((normalized & Keys.Shift) == Keys.Shift) parts.Add("Shift");

        var key = normalized & Keys.KeyCode;
        // OEM punctuation keys are shown as the character they type on a US layout; other keys use
        // their enum name, such as "F1" or "D".
        string? term = key switch
        {
            Keys.None => null,
            Keys.Oemcomma => ",",
            Keys.OemPeriod => ".",
            Keys.OemQuestion => "/",
            Keys.OemSemicolon => ";",
            Keys.OemQuotes => "'",
            Keys.OemOpenBrackets => "[",
            Keys.OemCloseBrackets => "]",
            Keys.OemPipe => "\\",
            Keys.Oemplus => "+",
            Keys.OemMinus => "-",
            _ => key.ToString()
        };
        // A modifier-only value prints just the modifiers, for example "Ctrl"; Keys.None prints an
        // empty string.
        if (term != null)
        {
            parts.Add(term);
        }
        return string.Join("+", parts);
    }
}
