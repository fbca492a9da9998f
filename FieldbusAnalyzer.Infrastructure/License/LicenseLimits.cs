namespace FieldbusAnalyzer.Infrastructure.License;

/// <summary>What the current licence allows; App.OnStartup sets it from the stored key.</summary>
public static class LicenseLimits
{
    public static bool IsPro { get; set; }
    public static string? CustomerId { get; set; }
    public static bool PcapAllowed => IsPro;
    public static bool MqttAllowed => IsPro;
}
