/*
 * Module states. undefined has value zero, so it is the default.
 */
namespace ObriRix.IoTDevice.Enums.Aicis;

/// <summary>
/// 无限旋转模块状态
/// </summary>
public enum AicisState
{
    undefined,
    unInit,
    error,
    running,
    idle,
    unReset
}
