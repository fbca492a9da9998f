// Stand-in devices that are not here: a console program that serves one of them on a loopback
// port, e.g. `dotnet run --project stubs/Devices -- s7 10102`. Tests start the same classes
// in-process.

var kind = args.Length > 0 ? args[0].ToLowerInvariant() : "";
var port = args.Length > 1 ? int.Parse(args[1]) : 0;
IDisposable? device = kind switch
{
    "eip" => new FieldbusAnalyzer.Devices.Eip.EipAdapter(port),
    "canopen" => new FieldbusAnalyzer.Devices.Canopen.CanopenGateway(port),
    "s7" => new FieldbusAnalyzer.Devices.S7.S7Plc(port),
    _ => null
};
if (device == null)
{
    Console.Error.WriteLine("usage: FieldbusAnalyzer.Devices <canopen|eip|s7> <port>");
    return 1;
}
Console.WriteLine($"{kind} stand-in listening on 127.0.0.1:{((dynamic)device).Port}; press Enter to stop");
Console.ReadLine();
device.Dispose();
return 0;
