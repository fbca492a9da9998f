using System.Text.Json;
using System.Text.Json.Serialization;

namespace FieldbusAnalyzer.Infrastructure.Repository;

/// <summary>
/// A device list kept as one JSON file in the data folder, with export to and import from a
/// chosen file and from pasted text. Enums are written as names; reading ignores property case.
/// </summary>
public class JsonRepository<T>
{
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The file that Load and Save use.</summary>
    public string FilePath { get; }

    /// <param name="fileName">File name inside the folder.</param>
    /// <param name="folder">The data folder when null.</param>
    public JsonRepository(string fileName, string? folder = null)
        => FilePath = Path.Combine(folder ?? AppPreferences.DataFolder, fileName);

    /// <summary>The stored list; empty when the file is missing or invalid.</summary>
    public List<T> Load() => File.Exists(FilePath) ? LoadFrom(FilePath) : new();

    public void Save(IEnumerable<T> items) => SaveTo(FilePath, items);

    public void SaveTo(string path, IEnumerable<T> items)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir != null) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(items.ToList(), _opts));
    }

    public List<T> LoadFrom(string path) => ParseJson(File.ReadAllText(path));

    /// <summary>
    /// An array or a single object; null, blank or invalid text gives an empty list.
    /// </summary>
    public List<T> ParseJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            var text = json.Trim();
            if (text.StartsWith('['))
                return JsonSerializer.Deserialize<List<T?>>(text, _opts)?.OfType<T>().ToList() ?? new();
            return JsonSerializer.Deserialize<T>(text, _opts) is { } single ? new() { single } : new();
        }
        catch (JsonException) { return new(); }
    }
}
