using System.Text.Json;

namespace FieldbusAnalyzer.Infrastructure;

/// <summary>User settings, kept as JSON beside the database in the data folder.</summary>
public class AppPreferences
{
    /// <summary>%APPDATA%/FieldbusAnalyzer, the folder App.OnStartup creates.</summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FieldbusAnalyzer");

    private static string FilePath => Path.Combine(DataFolder, "preferences.json");

    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>"Light", "Dark", or anything else to follow the system theme.</summary>
    public string Theme { get; set; } = "System";
    public string Language { get; set; } = "en";
    public bool TracerEnabled { get; set; }
    public string LicenseKey { get; set; } = "";
    public string CsvSeparator { get; set; } = ",";
    public bool MqttEnabled { get; set; }
    public string MqttHost { get; set; } = "127.0.0.1";
    public int MqttPort { get; set; } = 1883;

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public static AppPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(FilePath), _opts) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, _opts));
    }
}
