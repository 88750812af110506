/*
 * Tip kinds by volume and filter presence. Declaration order fixes each member's integer value,
 * starting at zero.
 */
namespace ObriRix.IoTDevice.Enums.Hamilton;

/// <summary>
/// Tip类型
/// </summary>
public enum ZeusTipType
{
    Tip10ulNoFilter,
    Tip10ulFilter,
    Tip50ulNoFilter,
    Tip50ulFilter,
    Tip300ulNoFilter,
    Tip300ulFilter,
    Tip1000ulNoFilter,
    Tip1000ulFilter,
    SlimTip300ulNoFilter,
    SlimTip300ulFilter
}
