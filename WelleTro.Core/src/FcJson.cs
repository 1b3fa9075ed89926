/*
 * Keeps one shared serializer setup, with case-insensitive property names and indented output, and
 * uses it to read a whole file into a typed value or to write a value back.
 */
using System.Text.Json;

namespace WelleTro;

public static class FcJson
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static T Load<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new InvalidOperationException("Could not parse " + Path.GetFileName(path) + ".");
    /// <summary>
    /// The full path is resolved first, so a bare file name still gives its containing folder and
    /// not an empty string.
    /// </summary>
    public static void Save<T>(string path, T value) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); File.WriteAllText(path, JsonSerializer.Serialize(value, Options)); }
}
