/*
 * Reads temperature and humidity from a KLH-1200 device using a Modbus TCP read-holding-registers
 * request for four registers starting at address 0. ReadSensorData builds and sends the frame, and
 * ParseSensorData walks the reply in 4-byte entries. ParseValue turns each raw value into a scaled
 * number, which is then converted from a 4–20 mA reading into °C or %RH. A transport failure
 * yields an empty dictionary, while a malformed reply throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriRix.IoTDevice;

namespace ObriRix.IoTDevice.Client;

/// <summary>
/// 京利华KLH-1200客户端
/// </summary>
public class KLH1200TcpClent : IoTDeviceTcpClient
{

    /// <summary>
    /// 构造函数
    /// </summary>
    public KLH1200TcpClent(string ip, int port, int timeoutMilliseconds = 10000)
        : base(ip, port, timeoutMilliseconds)
    {
    }


    /// <summary>
    /// 读取传感器数据[可传感器ID 设置数据 ]
    /// </summary>
    public async Task<Dictionary<string, float>> ReadSensorData(byte deviceId)
    {
        // 构造请求报文（Hex: 15 01 00 00 00 06 01 03 00 00 00 04）
        List<byte> request = new List<byte>();

        // 事务标识
        request.AddRange(new byte[] { 0x15, 0x01 });

        // 预留
        request.AddRange(new byte[] { 0x00, 0x00 });

        // 数据长度
        request.AddRange(new byte[] { 0x00, 0x06 });

        // 设备ID
        request.Add(deviceId);

        // 功能码
        request.Add(0x03);

        // On a little-endian host, reversing puts the high byte first, giving the big-endian 00 00
        // start address that Modbus expects.
        request.AddRange(BitConverter.GetBytes((UInt16)0).Reverse());

        // Register count 4, sent as big-endian 00 04.
        request.AddRange(BitConverter.GetBytes((UInt16)4).Reverse());

        // No receive timeout is passed, so the client's default applies.
        var tcpMessage = await SendAndRecvAsync(request.ToArray());


        // Failures split two ways: a send or receive failure returns an empty dictionary, while a
        // bad reply throws from the parser.
        if (!tcpMessage.IsSucceed)
            return new Dictionary<string, float>();

        return ParseSensorData(tcpMessage.Value!, tcpMessage.Value!.Length);
    }

    /// <summary>
    /// 解析响应报文
    /// </summary>
    Dictionary<string, float> ParseSensorData(byte[] data, int length)
    {
        var results = new Dictionary<string, float>();

        // 有效性检查：起始功能码与长度
        if (length < 13 || data[7] != 0x03)
        {
            // Raised when the reply is shorter than 13 bytes or byte 7, the echoed function code,
            // is not 0x03.
            throw new InvalidOperationException("无效的响应数据");
        }
        int decimalRegister = data[10];
        double senorRange = System.BitConverter.ToUInt16(new byte[] { data[12], data[11] }) / Math.Pow(10, decimalRegister);

        // Byte 8 holds the byte count, and the loop covers that many bytes from offset 9. For
        // example, a count of 8 gives entries at offsets 9 and 13.
        int byteLength = data[8];
        // 数据区解析（从第9字节开始）
        int pos = 9;
        while (pos < 9 + byteLength)
        {
            // Stops early if a 4-byte entry would run past the end of the array.
            if (pos + 4 > data.Length) break;


            // 4.1 提取数据类型
            byte dataIndex = data[pos++];

            // 4.2 提取格式控制byte
            byte dataByte = data[pos++];

            // 4.3 提取原始数值数据byte
            ushort rawValue = BitConverter.ToUInt16(new byte[] { data[pos + 1], data[pos] }, 0);
            // Below, an entry whose format byte has bit 0x40 set becomes NaN. Otherwise the
            // reading is mapped linearly: a value of 12 gives (12−4)×80/16−20 = 20.0 for
            // temperature and (12−4)×100/16 = 50.0 for humidity. Unknown indexes are stored as 0.
            pos += 2;

            // 4.4 解析格式控制字节
            float value = ParseValue(dataByte, rawValue);

            // 4.5 映射数据类型到键值
            string key = dataIndex switch
            {
                0x01 => "Temperature",
                0x02 => "Humidity",
                _ => $"Unknown_{dataIndex:X2}"
            };

            // 4.6 特定传感器格式转换
            results[key] = dataIndex switch
            {
                // 传感器异常：不是读数
                _ when (dataByte & 0x40) != 0 => float.NaN,
                // 温度传感器格式转换（DC4~20mA）
                0x01 => (float)(decimal)Math.Round((decimal)(value - 4) * 80 / 16 - 20, 1),
                // 湿度传感器格式转换（DC4~20mA）
                0x02 => (float)(decimal)Math.Round((decimal)(value - 4) * 100 / 16 + 0, 1),
                _ => 0f,
            };
        }

        // The dictionary is keyed by data index, so a repeated index overwrites the earlier entry.
        return results;
    }


    /// <summary>
    /// 根据格式控制字节解析报文
    /// </summary>
    float ParseValue(byte format, ushort rawValue)
    {
        // When this bit is set, the raw value is read as a signed short, so 0xFFF6 becomes −10.
        bool isSigned = (format & 0x80) != 0;    // 符号标志
        bool isSensorAbnormal = (format & 0x40) != 0;    // 传感器异常标志
        // The low three bits give 0–7 decimal places.
        int decimalPlaces = format & 0x07;       // 小数位数

        if (isSensorAbnormal)
            return rawValue == 0xFFFF ? 1 : 0;

        // 转换为有符号/无符号值
        int value = isSigned ? (short)rawValue : rawValue;

        // 应用小数位数.
        float result = value;

        // For example, format 0x02 with a raw value of 1200 gives 12.00.
        result /= (float)Math.Pow(10, decimalPlaces);

        return result;
    }


}
