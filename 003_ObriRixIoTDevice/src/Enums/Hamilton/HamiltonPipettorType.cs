namespace ObriRix.IoTDevice.Enums.Hamilton;

/// <summary>
/// 吸移液头型号
/// </summary>
public enum HamiltonPipettorType
{
    /// <summary>
    /// 1ml
    /// </summary>
    Pipettor1ml,

    /// <summary>
    /// 5ml
    /// </summary>
    Pipettor5ml
}
