namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
{
    /// <summary>
    /// 5ml移液枪服务配置，与1ml相同
    /// </summary>
    public class PipetteServiceConfig : HamiltonDevices.PipetteServiceConfig
    {
    }
}
