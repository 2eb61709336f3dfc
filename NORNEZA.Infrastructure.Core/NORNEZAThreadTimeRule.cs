/*
 * Computes a work item's next run time from the previous one. NORNEZAThreadTimeRuleParam holds a
 * unit (Type) plus an interval and fixed calendar fields. NORNEZAThreadTimeRule picks a strategy,
 * and NextRuleTime moves the passed time forward and reports whether the work should run again.
 * NORNEZAThreadWork.NextRunTime calls it after each run, and a false result makes the pool stop
 * and remove the work. Out-of-range hour, minute and second fields fall back to fixed defaults.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public class NORNEZAThreadTimeRuleParam
    {
        private ThreadTimeRuleLoopType _type;

        public NORNEZAThreadTimeRuleParam(ThreadTimeRuleLoopType type)
        {
            this._type = type;
        }

        public ThreadTimeRuleLoopType Type { get { return _type; } }

        /// <summary>
        /// Used only by EveryDayLoopByTime. A value of zero or less counts as DefaultInternal,
        /// which is 1.
        /// </summary>
        public int InternalTime { get; set; }
        public int FiexedDay { get; set; }

        public int FiexedHour { get; set; }

        public int FiexedMinute { get; set; }

        public int FiexedSecond { get; set; }

        public int FiexedMonth { get; set; }

        public int FiexedYear { get; set; }

        public DateTime FiexedTime { get; set; }
    }

    public class NORNEZAThreadTimeRule
    {
        private NORNEZAThreadTimeRuleParam _param;

        public NORNEZAThreadTimeRuleParam Param { get { return _param; } }

        /// <summary>
        /// Always replaced by the constructor. ExecuteOne has no case in NextRuleTime, so it falls
        /// to the default branch, returns false, and the work runs once.
        /// </summary>
        private ThreadTimeRuleType _rule = ThreadTimeRuleType.ExecuteOne;

        private int DefaultInternal = 1;


        public NORNEZAThreadTimeRule(ThreadTimeRuleType rule, NORNEZAThreadTimeRuleParam param)
        {
            this._rule = rule;
            this._param = param;
        }

        /// <summary>
        /// 前一次的时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool NextRuleTime(ref DateTime time)
        {
            bool isExecute = false;
            var nextTime = time;
            switch (_rule)
            {
                // Adds InternalTime units of Param.Type and always returns true. Example: Minute
                // with InternalTime 0 turns 10:00 into 10:01. A Type matching no branch leaves the
                // time unchanged but still returns true.
                case ThreadTimeRuleType.EveryDayLoopByTime:
                    if (Param.Type == ThreadTimeRuleLoopType.Hour)
                        nextTime = nextTime.AddHours(Param.InternalTime <= 0 ? DefaultInternal : Param.InternalTime);
                    else if (Param.Type == ThreadTimeRuleLoopType.Second)
                        nextTime = nextTime.AddSeconds(Param.InternalTime <= 0 ? DefaultInternal : Param.InternalTime);
                    else if (Param.Type == ThreadTimeRuleLoopType.Minute)
                        nextTime = nextTime.AddMinutes(Param.InternalTime <= 0 ? DefaultInternal : Param.InternalTime);
                    else if (Param.Type == ThreadTimeRuleLoopType.Day)
                        nextTime = nextTime.AddDays(Param.InternalTime <= 0 ? DefaultInternal : Param.InternalTime);
                    else if (Param.Type == ThreadTimeRuleLoopType.Month)
                        nextTime = nextTime.AddMonths(Param.InternalTime <= 0 ? DefaultInternal : Param.InternalTime);
                    else if (Param.Type == ThreadTimeRuleLoopType.Year)
                        nextTime = nextTime.AddYears(Param.InternalTime <= 0 ? DefaultInternal : Param.InternalTime);
                    time = nextTime;
                    isExecute = true;
                    break;
                case ThreadTimeRuleType.EveryDayFiexedTime:
                    if (Param.Type == ThreadTimeRuleLoopType.Day)
                    {  //每天时间
                        // Starts from midnight of the passed date and adds FiexedDay days, where a
                        // negative value means 1 and zero keeps the same day. An hour outside
                        // 1..23 becomes 12. Example: from 15 Mar 10:30 with day 1 and hour 8, the
                        // result is 16 Mar 08:00. With day 0 the result is 15 Mar 08:00, which is
                        // not later, so false is returned.
                        nextTime = nextTime.Date.AddDays(Param.FiexedDay < 0 ? 1 : Param.FiexedDay);
                        nextTime = nextTime.AddHours(Param.FiexedHour < 1 || Param.FiexedHour >= 24 ? 12 : Param.FiexedHour);
                        nextTime = nextTime.AddMinutes(Param.FiexedMinute < 0 || Param.FiexedMinute >= 60 ? 0 : Param.FiexedMinute);
                        nextTime = nextTime.AddSeconds(Param.FiexedSecond < 0 || Param.FiexedSecond >= 60 ? 0 : Param.FiexedSecond);
                    }
                    else if (Param.Type == ThreadTimeRuleLoopType.Hour)
                    {  //每小时
                        // Starts from the current hour and adds FiexedHour hours (a negative value
                        // means 1), then the fixed minute and second. Example: from 10:30 with
                        // hour 1 and minute 15, the result is 11:15. Hour 0 with minute 15 gives
                        // 10:15, which is not later, so false is returned.
                        nextTime = nextTime.Date.AddHours(nextTime.Hour + (Param.FiexedHour < 0 ? 1 : Param.FiexedHour));
                        nextTime = nextTime.AddMinutes(Param.FiexedMinute < 0 || Param.FiexedMinute >= 60 ? 0 : Param.FiexedMinute);
                        nextTime = nextTime.AddSeconds(Param.FiexedSecond < 0 || Param.FiexedSecond >= 60 ? 0 : Param.FiexedSecond);
                    }
                    else if (Param.Type == ThreadTimeRuleLoopType.Month)
                    {  //每月
                        // Steps back to the first day of this month, then adds months; the day is
                        // added below.
                        int day = nextTime.Day;
                        nextTime = nextTime.Date.AddDays(1 - day);
                        nextTime = nextTime.AddMonths(Param.FiexedMonth < 0 ? 1 : Param.FiexedMonth);
                        // The day limit is the target month's length. Example: from 15 Mar, month
                        // 1 and day 1 give 1 Apr; day 31 falls back to day 1.
                        nextTime = nextTime.AddDays((Param.FiexedDay < 1 || Param.FiexedDay > MaxDay(nextTime.Year, nextTime.Month)) ? 0 : Param.FiexedDay - 1);
                        nextTime = nextTime.AddHours(Param.FiexedHour < 1 || Param.FiexedHour >= 24 ? 12 : Param.FiexedHour);
                        nextTime = nextTime.AddMinutes(Param.FiexedMinute < 0 || Param.FiexedMinute >= 60 ? 0 : Param.FiexedMinute);
                        nextTime = nextTime.AddSeconds(Param.FiexedSecond < 0 || Param.FiexedSecond >= 60 ? 0 : Param.FiexedSecond);
                    }
                    else if (Param.Type == ThreadTimeRuleLoopType.Year)
                    { //指定年
                        // From 1 January of this year, add the years and then the months to the
                        // first day of the target month. Example: from 15 Mar 2026, year 1, month 1
                        // and day 1 give 1 Jan 2027.
                        int day = nextTime.Day;
                        int month = nextTime.Month;
                        nextTime = nextTime.Date.AddMonths(1 - month);
                        nextTime = nextTime.AddDays(1 - day);
                        nextTime = nextTime.AddYears(Param.FiexedYear < 0 ? 1 : Param.FiexedYear);
                        nextTime = nextTime.AddMonths((Param.FiexedMonth < 1 || Param.FiexedMonth > 12 ? 1 : Param.FiexedMonth) - 1);
                        // MaxDay is read after the target month is set, so a day beyond that
                        // month's length falls back to day 1.
                        nextTime = nextTime.AddDays((Param.FiexedDay < 1 || Param.FiexedDay > MaxDay(nextTime.Year, nextTime.Month)) ? 0 : Param.FiexedDay - 1);
                        nextTime = nextTime.AddHours(Param.FiexedHour < 1 || Param.FiexedHour >= 24 ? 12 : Param.FiexedHour);
                        nextTime = nextTime.AddMinutes(Param.FiexedMinute < 0 || Param.FiexedMinute >= 60 ? 0 : Param.FiexedMinute);
                        nextTime = nextTime.AddSeconds(Param.FiexedSecond < 0 || Param.FiexedSecond >= 60 ? 0 : Param.FiexedSecond);
                    }

                    //大于要执行的时间
                    if (nextTime > time)
                    {
                        time = nextTime;
                        isExecute = true;
                    }
                    break;
                case ThreadTimeRuleType.FiexedTime:
                    // Returns true while FiexedTime is later than the passed time, but passes the
                    // time back unchanged.
                    if (Param.FiexedTime > nextTime)
                    {
                        time = nextTime;
                        isExecute = true;
                    }
                    break;
                // Passes the time back unchanged and returns true, so in the pool the work is due
                // again on every pass.
                case ThreadTimeRuleType.Always:
                    time = nextTime;
                    isExecute = true;
                    break;
                default:
                    break;

            }
            return isExecute;
        }

        /// <summary>
        /// Gives the day limit for the checks above: 31 or 30 depending on the month, and for
        /// February 29 when the year divides by 4, otherwise 28. A month outside 1..12 gives 0, but
        /// callers pass DateTime months.
        /// </summary>
        private int MaxDay(int year, int month)
        {
            int maxDay = 0;
            if (month == 2)
            {
                if (year % 4 == 0)
                {
                    maxDay = 29;
                }
                else maxDay = 28;
            }
            else
            {
                switch (month)
                {
                    case 1:
                    case 3:
                    case 5:
                    case 7:
                    case 8:
                    case 10:
                    case 12:
                        maxDay = 31;
                        break;

                    case 4:
                    case 6:
                    case 9:
                    case 11:
                        maxDay = 30;
                        break;
                }

            }
            return maxDay;
        }
    }
}
