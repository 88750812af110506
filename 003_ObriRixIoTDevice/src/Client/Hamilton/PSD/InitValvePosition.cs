namespace ObriRix.IoTDevice.Client.Hamilton.PSD;

/// <summary>
/// PSD主阀初始化位置
/// </summary>
public enum InitValvePosition
{
    /// <summary>
    /// 不改变当前位置
    /// </summary>
    Ignore = 0,
    /// <summary>
    /// 初始到左侧位置
    /// </summary>
    Left = 1,
    /// <summary>
    /// 初始到右侧位置
    /// </summary>
    Right = 2
}
