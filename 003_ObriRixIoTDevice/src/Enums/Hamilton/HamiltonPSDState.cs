/*
 * Pump states. Busy has value zero, so an unassigned value reads as Busy.
 */
namespace ObriRix.IoTDevice.Enums.Hamilton;

/// <summary>
/// PSD状态
/// </summary>
public enum HamiltonPSDState
{
    Busy,
    Ready,
    Error,
}
