/*
 * Describes one EtherNetIP data point: CIP path, service and data type, optional address
 * overrides, and scale, offset, gauge range and threshold settings.
 */
using System;

namespace FieldbusAnalyzer.Core.EtherNetIP.Models;

public record EipTag
{
    /// <summary>
    /// Each new instance gets a fresh GUID, but a with-expression copies the existing Id.
    /// </summary>
    public string Id          { get; init; } = Guid.NewGuid().ToString();
    public string Name        { get; set; }  = "";
    public string Description { get; set; }  = "";

    public string        CipPath       { get; set; } = "1.1.1";   // @I5.1.1 or Logix tag name
    public EipServiceCode ServiceCode  { get; set; } = EipServiceCode.GetAttributeSingle;
    public EipDataType   DataType      { get; set; } = EipDataType.Dint;

    // Per-tag overrides (empty = use device defaults)
    public string Ip          { get; set; } = "";
    public int    Port        { get; set; } = 0;

    public double Scale           { get; set; } = 1.0;
    public double Offset          { get; set; } = 0.0;
    public string Unit            { get; set; } = "";
    public double GaugeMin        { get; set; } = 0;
    public double GaugeMax        { get; set; } = 100;
    public double? ThresholdWarn  { get; set; }
    public double? ThresholdAlarm { get; set; }
    public bool   AlarmOnChange   { get; set; }

    // ── Write value ───────────────────────────────────────────────
    public string WriteValue { get; set; } = "";

    public string EffectiveIp(string parentIp)    => string.IsNullOrWhiteSpace(Ip) ? parentIp : Ip;
    /// <summary>
    /// Zero or a negative port falls back to the device port, as a blank or whitespace Ip does in
    /// EffectiveIp.
    /// </summary>
    public int    EffectivePort(int parentPort)   => Port > 0 ? Port : parentPort;
    /// <summary>
    /// Only paths with no leading @ and no dot count, so "MyTag" does while the default "1.1.1"
    /// does not.
    /// </summary>
    public bool IsLogixTag() => !CipPath.StartsWith("@") && !CipPath.Contains(".");
}
