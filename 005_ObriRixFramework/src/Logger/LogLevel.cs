namespace ObriRix.Logger
{
    /// <summary>
    /// 日志级别，Detail 记录全部
    /// </summary>
    public enum LogLevel
    {
        Detail,
        Debug,
        Information,
        Error,
    }
}
