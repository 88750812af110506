/*
 * Base for work services. Initialize stores the core service, runs LoadServices, LoadDatas and
 * AttachEvents in that order, then creates a connection monitor over every IConnectionAsync
 * service in the container. Status updates are packaged into ControlWorkStatus and raised through
 * WorkStatusChanged.
 */
using System;
using System.Linq;
using ObriRix.Connections;
using ObriRix.Contract;
using ObriRix.Logger;


namespace ObriRix.ControlDevices.Abstractions;

public abstract class WorkServiceBase
{
    /// <summary>
    /// Null-conditional access makes Logger null until Initialize has set CoreService.
    /// </summary>
    protected ILogger Logger => CoreService?.Logger;
   
    protected abstract void LoadServices();

    protected ICoreService CoreService;

    public MonitoringConnectionService MonitoringConnectionService;
    public WorkServiceBase()
    {
      
    }
    /// <summary>
    /// The order lets data loading and event binding use the services injected in the first step.
    /// </summary>
    public virtual void Initialize(ICoreService coreService, params object[] args)
    {
        CoreService = coreService;
        //注入外部进来的服务
        LoadServices();
        //加载数据
        LoadDatas();
        //事件绑定
        AttachEvents();
        EnableMonitoringConnectionService();
    }

    protected virtual void LoadDatas()
    {
    }

    protected virtual void AttachEvents()
    {
    }

    public void EnableMonitoringConnectionService()
    {
        // The monitor is created only once; later calls keep its first service list, so services
        // registered afterwards are not monitored.
        if (MonitoringConnectionService != null) return;
        var connectAsyncList =
            CoreService.ServiceContainer.AvailableServices.Select(x => x.Value).OfType<IConnectionAsync>().ToList();
        MonitoringConnectionService = new MonitoringConnectionService(connectAsyncList);
    }

    #region 工作状态

    public virtual event EventHandler<ControlWorkStatus> WorkStatusChanged;

    /// <summary>
    /// 更新工作状态
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="executeStatus"></param>
    /// <param name="data">执行失败的数据</param>
    /// <param name="tag">标记</param>
    public virtual void OnWorkStatusChanged(string componentName, ExecuteStatus executeStatus, object data = null,string tag=null)
    {
        // Bundles the arguments into one status object so both overloads raise the same event.
        ControlWorkStatus status = new ControlWorkStatus()
        {
            ComponentName = componentName,
            ExecuteStatus = executeStatus,
            Data = data,
            Tag= tag
        };
        OnWorkStatusChanged(status);
    }

    public virtual void OnWorkStatusChanged(ControlWorkStatus arg)
    {
        WorkStatusChanged?.Invoke(this, arg);
    }

    #endregion
}
