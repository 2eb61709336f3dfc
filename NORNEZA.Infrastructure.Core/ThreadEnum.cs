namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 线程状态
    /// </summary>
    public enum ThreadState
    {
        /// <summary>
        /// 线程未运行
        /// </summary>
        Wait,
        /// <summary>
        /// 线程正在运行
        /// </summary>
        Running,
        /// <summary>
        /// 线程已停止运行
        /// </summary>
        Stop
    }
    /// <summary>
    /// 定时器时间单位
    /// </summary>
    public enum ThreadTimeRuleLoopType
    {
        /// <summary>
        /// 秒
        /// </summary>
        Second,
        /// <summary>
        /// 分
        /// </summary>
        Minute,
        /// <summary>
        /// 时
        /// </summary>
        Hour,
        /// <summary>
        /// 天
        /// </summary>
        Day,
        /// <summary>
        /// 月
        /// </summary>
        Month,
        /// <summary>
        /// 年
        /// </summary>
        Year
    }
    /// <summary>
    /// 定时任务执行规则
    /// </summary>
    public enum ThreadTimeRuleType
    {
        /// <summary>
        /// 每天循环运行
        /// </summary>
        EveryDayLoopByTime,
        /// <summary>
        /// 每天在固定时间执行
        /// </summary>
        EveryDayFiexedTime,
        /// <summary>
        /// 在固定时间执行
        /// </summary>
        FiexedTime,
        /// <summary>
        /// 运行一次
        /// </summary>
        ExecuteOne,
        /// <summary>
        /// 永远运行
        /// </summary>
        Always,
    }
}
