/*
 * Groups fixed integer event numbers passed as a log entry's EventId: general codes 1 and 2,
 * business codes from 100, and device communication code 200.
 */
namespace ObriRix.Logger
{
    /// <summary>
    /// 通用日志事件编号
    /// </summary>
    public static class LogEvent
    {
        public const int Debug = 1;
        public const int Error = 2;
    }

    /// <summary>
    /// 业务日志事件编号
    /// </summary>
    public static class LogEvents
    {
        public const int MealRobotCommonEvent = 100;
        public const int MealRobotCommonException = 101;
    }

    /// <summary>
    /// 设备通讯日志事件编号
    /// </summary>
    public static class EventIDs
    {
        public const int PipetteComm = 200;
    }
}
