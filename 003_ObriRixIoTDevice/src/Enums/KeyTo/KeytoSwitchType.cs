/*
 * Valve turning direction. The builder maps CW and CCW to letters or digits.
 */
namespace ObriRix.IoTDevice.Enums.KeyTo;

/// <summary>
/// 阀门转换方式
/// </summary>
public enum KeytoSwitchType
{
    CW,
    CCW
}
