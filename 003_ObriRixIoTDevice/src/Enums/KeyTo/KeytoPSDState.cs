/*
 * Pump states. error has value zero, so an unassigned value reads as error.
 */
namespace ObriRix.IoTDevice.Enums.KeyTo;

/// <summary>
/// PSD状态
/// </summary>
public enum KeytoPSDState
{
    error,
    busy,
    idle
}
