namespace ObriRix.Contract
{
    /// <summary>
    /// 设备，以名称注册
    /// </summary>
    public interface IDevice
    {
        string Name { get; }
    }
}
