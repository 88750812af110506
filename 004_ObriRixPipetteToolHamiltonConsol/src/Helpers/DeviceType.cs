/*
 * Numbered from 1, so a default zero value names neither device type.
 */
namespace ObriRix.PipetteTool.HamiltonConsole.Helpers
{
    public enum DeviceType
    {
        Type1ML = 1,
        Type5ML = 2,
    }
}
