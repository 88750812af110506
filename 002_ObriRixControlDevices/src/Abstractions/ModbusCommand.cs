/*
 * Base Modbus command that holds the client as ModbusBase and reads its master, slave station,
 * connection flag and point caches through it, so commands and client share one state. WriteValue
 * hands each value to Write, and batch writes loop over WriteValue at stepped addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRix.Contract;
using ObriRix.Logger;
using Modbus.Device;

namespace ObriRix.ControlDevices.Abstractions;

/// <summary>
/// modbus通讯的读写基类
/// </summary>
public partial class ModbusCommand : IModbusCommand
{
    protected readonly ModbusBase ModbusClient;
    /// <summary>
    /// These properties read through on every access, so they always reflect the client's current
    /// collections.
    /// </summary>
    protected IList<PlcPoint> ScannerPointValueList => ModbusClient.ScannerPointValueList;
    protected IDictionary<string, object> PointRecordValueDict => ModbusClient.PointRecordValueDict;
    protected Dictionary<ushort, object> LastCacheValueDict => ModbusClient.LastCacheValueDict;
    private IModbusMaster Master => ModbusClient.Master;
    private byte SlaveStation => ModbusClient.Config.SlaveStation;
    private bool IsConnected => ModbusClient.IsConnected;

    public ModbusCommand(IModbusClient modbusClient)
    {
        ModbusClient = modbusClient as ModbusBase;
    }


    /// <summary>
    /// （少用）批量读取
    /// </summary>
    public virtual IList<T> ReadValueList<T>(ushort startAddress, ushort count, ushort singleValueLength = 1)
    {
        if (Master == null) throw new NullReferenceException($"ModbusClient is null,the connection may be exception.");
        throw new NotImplementedException();
    }

    /// <summary>
    /// 写入
    /// </summary>
    public virtual void WriteValue<T>(ushort startAddress, T value)
    {
        Write(startAddress, value);
    }

    /// <summary>
    /// 批量写入
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="startAddress"></param>
    /// <param name="valueList"></param>
    /// <param name="singleValueLength">地址偏移量</param>
    public void WriteValueList<T>(ushort startAddress, T[] valueList, ushort singleValueLength = 1)
    {
        for (var i = 0; i < valueList.Length; i++)
        {
            // Each element is placed singleValueLength registers after the previous one, e.g.
            // start 100, length 2, i = 3 gives 106.
            var address = (ushort)(startAddress + i * singleValueLength);
            // Going through the virtual WriteValue lets subclass overrides apply to each element.
            WriteValue(address, valueList[i]);
        }
    }
}
