/*
 * One schedulable unit for NORNEZAThreadPool: a run time, an optional time rule, and an action
 * with its argument. Execute calls the action and NextRunTime defers to the rule. Both are
 * virtual, so a subclass can supply its own work or schedule. The pool writes RunTime and
 * ThreadState as it schedules and runs the item.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public class NORNEZAThreadWork
    {
        private DateTime _runTime = DateTime.MinValue;
        private Action<object> _executeAction = null;
        private object _executeObj = null;
        private NORNEZAThreadTimeRule _rule = null;
        private ThreadState _threadState = ThreadState.Wait;

        /// <summary>
        /// Uses the current time as the run time, so once the work is added it is due on the pool's
        /// next pass.
        /// </summary>
        public NORNEZAThreadWork() : this(DateTime.Now)
        {

        }

        public NORNEZAThreadWork(DateTime runTime) :this(runTime,null,null,null)
        {
        }

        public NORNEZAThreadWork(DateTime runTime, NORNEZAThreadTimeRule rule) : this(runTime, rule, null, null)
        {
        }

        public NORNEZAThreadWork(DateTime runTime, NORNEZAThreadTimeRule rule, object executeObj, Action<object> executeAction)
        {
            this._runTime = runTime;
            this._executeAction = executeAction;
            this._executeObj = executeObj;
            this._rule = rule;
        }

        /// <summary>
        /// 下次运行时间
        /// </summary>
        internal DateTime RunTime
        {
            get { return _runTime; }
            set { _runTime = value;                 }
        }

        public ThreadState ThreadState { get { return _threadState; } internal set { _threadState = value; } }

        /// <summary>
        /// Without a rule this returns false, so the work runs once and is removed.
        /// </summary>
        public virtual bool NextRunTime(ref DateTime runTime)
        {
            if (_rule != null)
                return _rule.NextRuleTime(ref runTime);
            else
                //做一次工作
                return false;
        }

        public virtual void Execute()
        {
            if (_executeAction != null)
                _executeAction(_executeObj);
        }
    }
}
