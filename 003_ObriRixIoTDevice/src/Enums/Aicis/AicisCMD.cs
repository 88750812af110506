/*
 * Byte-sized command codes for read, write and multi-value write requests.
 */
namespace ObriRix.IoTDevice.Enums.Aicis;

internal enum AicisCMD : byte
{
    read = 0x03,
    write = 0x06,
    complexWrite = 0x10
}
