using FieldbusAnalyzer.Core.OpcUa.Models;
using FieldbusAnalyzer.Core.Profinet.Models;

namespace FieldbusAnalyzer.Infrastructure.Repository;

public sealed class OpcUaRepository(string? folder = null) : JsonRepository<OpcUaDevice>("opcua_devices.json", folder);

public sealed class ProfinetRepository(string? folder = null) : JsonRepository<ProfinetDevice>("profinet_devices.json", folder);
