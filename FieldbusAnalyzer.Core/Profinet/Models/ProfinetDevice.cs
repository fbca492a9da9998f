/*
 * Holds the settings for one PROFINET device: its network endpoint, station identity, rack and
 * slot position, GSD file name, connection type and the modules it contains.
 */
using System;
using System.Collections.Generic;

namespace FieldbusAnalyzer.Core.Profinet.Models
{
    public record ProfinetDevice
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string unless an initializer supplies one, while a
        /// with-expression keeps the copied Id.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Ip { get; set; } = "192.168.1.1";
        public int Port { get; set; } = 102;
        public string NameOfStation { get; set; } = "";
        public int VendorId { get; set; } = 0;
        public int DeviceId { get; set; } = 0;
        public int Rack { get; set; } = 0;
        public int Slot { get; set; } = 1;
        public int StationAddress { get; set; } = 2;
        public string GsdFileName { get; set; } = "";
        public ProfinetConnectionType ConnectionType { get; set; }
        public List<ProfinetModule> Modules { get; set; } = new();
    }
}
