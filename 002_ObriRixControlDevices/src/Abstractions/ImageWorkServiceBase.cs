/*
 * Base for work services that process images. It adds naming and description text plus a
 * product-switch hook whose default only waits about one millisecond.
 */
using System.Threading.Tasks;
using ObriRix.Contract;
using ObriRix.Contract.Abstractions;

namespace ObriRix.ControlDevices.Abstractions
{
    /// <summary>
    /// 处理图像的工作类继承自该抽象类。
    /// </summary>
    /// <typeparam name="TImageType"></typeparam>
    public abstract class ImageWorkServiceBase<TImageType> : WorkServiceBase
    {
        public string Name { get; set; }
        public string Header { get; set; }
        public string Descr { get; set; }

        public virtual Task SwitchProduct(string code)
        {
            return Task.Delay(1);
        }
    }
}
