/*
 * Switching directions: clockwise, counter-clockwise, or Shortset.
 */
namespace ObriRix.IoTDevice.Enums.Aicis;

/// <summary>
/// 切换方式
/// </summary>
public enum AicisSwitchType
{
    CW,
    CCW,
    Shortset
}
