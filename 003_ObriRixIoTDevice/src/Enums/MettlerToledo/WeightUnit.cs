/*
 * Weighing units. Gram has value zero and is therefore the default.
 */
namespace ObriRix.IoTDevice.Enums.MettlerToledo;

public enum WeightUnit
{
    Gram,
    Kilogram,
    Milligram,
    Pound,
    Ounce,
    Tonne
}
