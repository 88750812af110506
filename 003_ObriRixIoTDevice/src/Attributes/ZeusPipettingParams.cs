namespace ObriRix.IoTDevice.Attributes;

/// <summary>
/// 移液參數
/// </summary>
internal class ZeusPipettingParams
{

}
