/*
 * Settings for a Modbus connection, where the subclass type selects the transport;
 * ModbusBase.SetConnectionAsync builds adapters only for the TCP and serial variants. The slave id
 * and point offset start at 0, with a 1500 ms timeout and a 200 ms scan interval.
 */
using ObriRix.Contract;
using System;
using System.Net;
using System.IO.Ports;

namespace ObriRix.ControlDevices;

public class ModbusConfig
{
    public ModbusConnectorMode ConnectorMode { get; init; }

    public byte SlaveStation { get; set; } = 0;

    public int PointOffset { get; set; } = 0;

    public TimeSpan Timeout { get; set; } = TimeSpan.FromMilliseconds(1500);

    public TimeSpan ScannerInterval { get; set; } = TimeSpan.FromMilliseconds(200);
}

public abstract class ModbusSocketConfig : ModbusConfig
{
    public IPEndPoint RemoteHost { get; set; }

    public IPEndPoint LocalHost { get; set; }
}

public class ModbusTcpConfig : ModbusSocketConfig
{
}

public class ModbusUdpConfig : ModbusSocketConfig
{
}

public class ModbusSerialPortConfig : ModbusConfig
{
    public SerialPort SerialPort { get; set; }
}
