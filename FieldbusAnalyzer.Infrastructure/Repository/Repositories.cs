/*
 * Gives each protocol's device model its own JSON file by fixing the file name passed to
 * JsonRepository, so each list loads and saves on its own. The folder argument passes straight
 * through, and null keeps the application data folder.
 */
using FieldbusAnalyzer.Core.BACnet.Models;
using FieldbusAnalyzer.Core.CANopen.Models;
using FieldbusAnalyzer.Core.EtherNetIP.Models;
using FieldbusAnalyzer.Core.Modbus.Models;
using FieldbusAnalyzer.Core.OpcUa.Models;
using FieldbusAnalyzer.Core.Profinet.Models;

namespace FieldbusAnalyzer.Infrastructure.Repository;

public sealed class OpcUaRepository(string? folder = null) : JsonRepository<OpcUaDevice>("opcua_devices.json", folder);

public sealed class ProfinetRepository(string? folder = null) : JsonRepository<ProfinetDevice>("profinet_devices.json", folder);

public sealed class ModbusRepository(string? folder = null) : JsonRepository<ModbusStructure>("modbus_structures.json", folder);

public sealed class BACnetRepository(string? folder = null) : JsonRepository<BACnetDevice>("bacnet_devices.json", folder);

public sealed class CanopenRepository(string? folder = null) : JsonRepository<CanopenNode>("canopen_nodes.json", folder);

public sealed class EipRepository(string? folder = null) : JsonRepository<EipDevice>("eip_devices.json", folder);
