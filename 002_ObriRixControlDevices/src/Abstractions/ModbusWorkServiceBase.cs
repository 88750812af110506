using System.Collections.Generic;
using ObriRix.Contract;
using ObriRix.Logger;

namespace ObriRix.ControlDevices.Abstractions;

public abstract class ModbusWorkServiceBase : WorkServiceBase
{
    /// <summary>
    /// 通过读取/写入数据变化进入
    /// </summary>
    protected abstract void OnPulseTick();

    /// <summary>
    /// 初始化
    /// </summary>
    public override void Initialize(ICoreService coreService, params object[] args)
    {
        base.Initialize(coreService, args);
        RegisterPoints();
        LoadPlcWarnInfoSetting();//需要在注册点位的时候读取报警信息               
    }

    /// <summary>
    /// 点位注册
    /// </summary>
    protected virtual void RegisterPoints()
    {
    }

    ///PLC 警报 

    /// <summary>
    /// 读取Plc警报配置
    /// (需要在注册点位的时候读取报警信息)
    /// </summary>
    protected virtual void LoadPlcWarnInfoSetting()
    {
    }

    /// <summary>
    /// 扫面当前的预警信息
    /// </summary>
    /// <returns></returns>
    public virtual IList<PlcPoint> ScanPlcWarnInfoList(int? takeCount = null)
    {
        return null;
    }
}
