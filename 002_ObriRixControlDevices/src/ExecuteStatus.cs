/*
 * Execution stage codes that work services report inside ControlWorkStatus.
 */
namespace ObriRix.ControlDevices;

public enum ExecuteStatus
{
    None = 0,
    Init = 1,
    Start = 2,
    Ongoing = 3,
    Done = 4,
    Error = 9,
    Notice = 20,
}
