/*
 * Models a Profinet operation's outcome as either raw bytes with display strings, or an error
 * message.
 */
namespace FieldbusAnalyzer.Core.Profinet.Models;
public abstract class ProfinetResult
{
public ProfinetResult WithGatewayHint()
    {
        // Errors gain a gateway suffix, for example "Timeout" becomes "Timeout [via gateway]". Any
        // other result is returned unchanged.
        if (this is Error e) return new Error(e.Message + " [via gateway]");
        return this;
    }
    public sealed class Success : ProfinetResult { public byte[] Raw { get; }
        public List<string> DisplayValues { get; } public Success(byte[] raw, List<string> display) { Raw = raw; DisplayValues = display; } }
    public sealed class Error : ProfinetResult { public string Message { get; } public Error(string message) => Message = message; }
}
