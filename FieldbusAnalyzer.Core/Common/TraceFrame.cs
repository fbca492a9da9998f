/*
 * Holds one captured request/response exchange with an endpoint: raw request and response bytes,
 * timing and error state, plus optional nullable fields for Modbus, CANopen and BACnet details and
 * a protocol label that defaults to empty.
 */
using System;

namespace FieldbusAnalyzer.Core.Common
{
    /// <summary>
    /// Record equality compares the two byte arrays by reference, so frames whose payloads have
    /// identical contents but live in separate arrays are not equal.
    /// </summary>
    public record TraceFrame(
        long Timestamp,
        string Ip,
        int Port,
        byte[] RequestBytes,
        byte[] ResponseBytes,
        long LatencyMs,
        bool IsError = false,
        string? ErrorMessage = null,
        // Modbus-специфические поля (опциональные, для работы аналитики Modbus)
        int? UnitId = null,
        int? TransactionId = null,
        bool IsException = false,
        int? ExceptionCode = null,
        // CANopen-специфические поля
        int? NodeId = null,
        int? CanId = null,
        int? Index = null,
        int? SubIndex = null,
        string? Direction = null,
        // BACnet-специфические поля
        uint? BacnetDeviceInstance = null,
        int? BacnetObjectTypeRaw = null,
        uint? BacnetObjectInstance = null,
        int? BacnetPropertyIdRaw = null,
        // Общие для путей-агностичной аналитики
        string Protocol = ""
    );
}
