
namespace FieldbusAnalyzer.Core.EtherNetIP.Models;

/// <summary>Outcome of a single EtherNet/IP poll.</summary>
public abstract class EipResult
{
    /// <summary>
    /// Raw is stored as passed, not copied, so changes the caller makes to the array later show
    /// through.
    /// </summary>
    public sealed class Success : EipResult
    {
        /// <summary>Raw value bytes returned by the CIP service.</summary>
        public byte[] Raw { get; }
        public string Display { get; }
        public Success(byte[] raw, string display) { Raw = raw; Display = display; }
    }
    /// <summary>
    /// Carries only a message; no status code is kept, so callers can test the failure text but not
    /// branch on a code.
    /// </summary>
    public sealed class Error : EipResult
    {
        public string Message { get; }
        public Error(string m) => Message = m;
    }
}

/// <summary>Human-readable names for the common CIP service codes.</summary>
public static class EipServiceCodeExtensions
{
    /// <summary>
    /// The default arm returns the enum member name, so any code not listed still gets a label and
    /// this never throws.
    /// </summary>
    public static string Label(this EipServiceCode sc) => sc switch
    {
        EipServiceCode.GetAttributeAll    => "Get_Attribute_All",
        EipServiceCode.GetAttributeSingle => "Get_Attribute_Single",
        EipServiceCode.SetAttributeSingle => "Set_Attribute_Single",
        EipServiceCode.ReadTag            => "Read_Tag (Logix)",
        EipServiceCode.WriteTag           => "Write_Tag (Logix)",
        _                                 => sc.ToString(),
    };

    /// <summary>True if this service code's response data is a value (vs. a status-only ack).</summary>
    public static bool IsReadService(this EipServiceCode sc) => sc is
        EipServiceCode.GetAttributeAll or EipServiceCode.GetAttributeSingle or EipServiceCode.ReadTag;
}
