namespace ObriRix.Contract
{
    /// <summary>
    /// Modbus连接方式
    /// </summary>
    public enum ModbusConnectorMode
    {
        ManualMode,
    }
}
