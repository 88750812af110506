/*
 * Core service contract: a LightInject container, the logger, a shutdown flag, and methods to
 * resolve and register services and devices.
 */
using ObriRix.Logger;

namespace ObriRix.Contract
{
    /// <summary>
    /// 核心服务：IOC容器与日志
    /// </summary>
    public interface ICoreService
    {
        LightInject.IServiceContainer ServiceContainer { get; }

        ILogger Logger { get; }

        bool IsShutdown { get; set; }

        /// <summary>
        /// serviceName is optional and defaults to null.
        /// </summary>
        T GetServiceInstance<T>(string serviceName = null);

        void RegisterDevice<T>(T service) where T : IDevice;

        void RegisterInstance<T>(T service, string name = null);
    }
}
