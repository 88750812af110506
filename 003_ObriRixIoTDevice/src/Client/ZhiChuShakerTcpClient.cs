/*
 * Controls a shaker over Modbus TCP by writing and reading holding registers at fixed addresses
 * through the base class's _tcpClient. Each setter makes one single- or multiple-register write
 * and converts the Modbus response into an IoTResult with IoTResult.ResultResolver. The range
 * setters check their arguments first and return an error result, with no write, when a value is
 * out of bounds. QueryState reads a status block at 1100, then the setpoint block at 1000 that the
 * setters write into, and merges both into one state object.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Model.Result;
using TouchSocket.Core;
using TouchSocket.Modbus;

namespace ObriRix.IoTDevice.Client;

public class ZhiChuShakerTcpClient(string ip, int port, int timeoutMilliseconds = 10000) :
    IoTDeviceModbusTcpClient(ip, port, timeoutMilliseconds)
{
    public async Task<IoTResult> SetRPMRange(short min=10, short max=1500)
    {
        // A value passes only if Clamp leaves it unchanged. For example, min 5 clamps to 10, so it
        // is rejected and nothing is sent.
        if (min != Math.Clamp(min, (short)10, (short)100))
            return new ArgumentOutOfRangeException($"min:{min}参数超限").FromException();
        if (max != Math.Clamp(max, (short)100, (short)1500))
            return new ArgumentOutOfRangeException($"max:{max}参数超限").FromException();

        var converter = TouchSocketBitConverter.GetBitConverter(EndianType.Big);
        // Each short becomes two big-endian bytes, so min and max fill registers 1020 and 1021,
        // which QueryState reads back as MinRPM and MaxRPM.
        var data = new[] { min, max }.SelectMany(p => converter.GetBytes(p)).ToArray();
        IModbusResponse result = await _tcpClient.WriteMultipleRegistersAsync(1020, data);
        return IoTResult.ResultResolver(result);
    }
    public async Task<IoTResult> SetTempRange(short min = 0, short max = 99)
    {
        if (min != Math.Clamp(min, (short)-20, (short)20))
            return new ArgumentOutOfRangeException($"min:{min}参数超限").FromException();
        if (max != Math.Clamp(max, (short)20, (short)99))
            return new ArgumentOutOfRangeException($"max:{max}参数超限").FromException();

        var converter = TouchSocketBitConverter.GetBitConverter(EndianType.Big);
        var data = new[] { min, max }.SelectMany(p => converter.GetBytes(p)).ToArray();
        // Writes min to 1018 and max to 1019; a negative min is sent in two's complement.
        IModbusResponse result = await _tcpClient.WriteMultipleRegistersAsync(1018, data);
        return IoTResult.ResultResolver(result);
    }

    public async Task<IoTResult> SetRPM(short value)
    {
        ushort startAddr = 1002;
        IModbusResponse result = await _tcpClient.WriteSingleRegisterAsync(startAddr, value);
        return IoTResult.ResultResolver(result);
    }

    public async Task<IoTResult> SetTemp(double value)
    {
        ushort startAddr = 1000;
        // The register holds tenths of a degree, so 37.5 is written as 375; QueryState divides by
        // 10 when reading it back.
        short writeVal = (short)Math.Round(value * 10);
        IModbusResponse result = await _tcpClient.WriteSingleRegisterAsync(startAddr, writeVal);
        return IoTResult.ResultResolver(result);
    }

    public async Task<IoTResult> Start()
    {
        ushort startAddr = 1023;
        // Register 1023 is the run flag shared with Stop: 1 starts and 0 stops.
        IModbusResponse result = await _tcpClient.WriteSingleRegisterAsync(startAddr, 1);
        return IoTResult.ResultResolver(result);
    }

    public async Task<IoTResult> Stop()
    {
        ushort startAddr = 1023;
        IModbusResponse result = await _tcpClient.WriteSingleRegisterAsync(startAddr, 0);
        return IoTResult.ResultResolver(result);
    }

    public async Task<IoTResult<ZhiChuShakerState?>> QueryState()
    {
        ushort startAddr = 1100;
        ushort length = 100;
        var respState = await _tcpClient.ReadHoldingRegistersAsync(startAddr, length);
        if (respState.ErrorCode == 0)
        {
            var stateCodes = respState.CreateReader().ToUInt16s(EndianType.Big).ToArray();
            // The range excludes index 10, so the status code is the two registers 1108 and 1109.
            // Index 2 (register 1102) holds the current temperature in tenths, and index 50
            // (register 1150) holds the current speed.
            var stateCode = stateCodes[8..10];
            double curTemp = stateCodes[2] / 10.0;
            ushort curRpm = stateCodes[50];
            var state = new ZhiChuShakerState(stateCode, curTemp, curRpm);

            ushort setstartAddr = 1000;
            ushort setLength = 100;
            // This read runs only after the status read succeeds; if it fails, the result carries
            // this response's error and a null state.
            var respSetParams = await _tcpClient.ReadHoldingRegistersAsync(setstartAddr, setLength);
            if (respSetParams.ErrorCode == 0)
            {
                var setCodes = respSetParams.CreateReader().ToUInt16s(EndianType.Big).ToArray();
                state.TargetTemp = setCodes[0] / 10.0;
                state.TargetRPM = setCodes[2];
                // The cast restores the sign of a negative minimum: -5 written by SetTempRange
                // reads back as 65531 and casts back to -5.
                state.MinTemp = (short)setCodes[18];
                state.MinRPM = setCodes[20];
                state.MaxTemp = setCodes[19];
                state.MaxRPM = setCodes[21];
            }
            else
                return IoTResult.ResultResolver<ZhiChuShakerState?>(respSetParams, null);
            return IoTResult.ResultResolver(respState, state);
        }
        return IoTResult.ResultResolver<ZhiChuShakerState?>(respState, null);
    }
}
