using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SftpTasks.Core;

/// <summary>
/// One set of options for every file: enums by name, indented, umlauts kept readable.
/// </summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static readonly JsonSerializerOptions Line = new(Options) { WriteIndented = false };

    public static T Read<T>(string file) where T : new()
        => File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options) ?? new T() : new T();

    /// <summary>
    /// Writes a temporary file and moves it into place, so readers never see half a file.
    /// </summary>
    public static void Write<T>(string file, T value)
    {
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
    }
}
