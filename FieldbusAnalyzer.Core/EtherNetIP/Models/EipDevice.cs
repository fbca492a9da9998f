using System;
using System.Collections.Generic;

namespace FieldbusAnalyzer.Core.EtherNetIP.Models;

/// <summary>An EtherNet/IP adapter or controller reached by explicit messaging on Ip:Port.</summary>
public class EipDevice
{
    public string       Id   { get; init; } = Guid.NewGuid().ToString();
    public string       Name { get; set; }  = "";
    public string       Ip   { get; set; }  = "192.168.1.1";
    public int          Port { get; set; }  = 44818;
    public List<EipTag> Tags { get; set; }  = new();
}
