namespace ObriRix.IoTDevice.Client.Hamilton.PSD;

/// <summary>
/// 通讯协议
/// </summary>
public enum HamiltonPSDProtocol
{
    /// <summary>
    /// 终端协议
    /// </summary>
    TerminalProtocol = 0,

    /// <summary>
    /// 标准协议
    /// </summary>
    StandardProtocol = 1
}
