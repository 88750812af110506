using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.Hamilton;

namespace ObriRix.IoTDevice.Interface;

/// <summary>
/// 哈密尔吸移液设备
/// </summary>
public interface IHamiltonPipettorCanClient
{
    /// <summary>
    /// 是否启用
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Can盒子端口号
    /// </summary>
    uint CanBoxPortId { get; }
    /// <summary>
    /// Can模组寻址ID
    /// </summary>
    uint CanId { get; }

    /// <summary>
    /// Can模组序列号
    /// </summary>
    string CanSerialNumber { get; }

    /// <summary>
    /// 设备ID
    /// </summary>
    uint Id { get; }

    /// <summary>
    /// 码的类型
    /// </summary>
    string RegisterKey { get; }

    /// <summary>
    /// 吸头类型
    /// </summary>
    HamiltonPipettorType PipettorType { get; }

    /// <summary>
    /// 检查Tip是否存在(下压电机到Z轴参考点位置,停顿3秒后复位)
    /// </summary>
    /// <returns></returns>
    IoTResult CheckExistsTip();

    /// <summary>
    /// 执行命令
    /// </summary>
    /// <param name="commandLine"></param>
    void ExecuteCommand(string commandLine);

    /// <summary>
    /// 针筒初始化
    /// </summary>
    /// <returns></returns>
    IoTResult InitializePump();

    /// <summary>
    /// 下压电机初始化
    /// </summary>
    /// <returns></returns>
    IoTResult InitializeSqueezerDrive();

    /// <summary>
    /// Z轴初始化
    /// </summary>
    /// <returns></returns>
    IoTResult InitializeZAxis();
}
