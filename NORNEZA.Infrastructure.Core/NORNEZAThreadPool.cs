/*
 * Runs scheduled NORNEZAThreadWork items from a single polling thread. Callers add work through a
 * pending list and cancel it through a removal list, and each list has its own lock. On every pass
 * the loop applies removals first, then moves pending work into the live list, then hands each due
 * item to the .NET ThreadPool. InternelExecuteWork runs the item, asks it for its next run time,
 * and either leaves it waiting or queues it for removal. The loop sleeps ten seconds when the live
 * list is empty and three seconds otherwise, so due times are met only within that interval.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 线程池
    /// </summary>
    public class NORNEZAThreadPool
    {
        /// <summary>
        /// Only the polling thread reads or changes _workQueues. Other threads reach it through
        /// _waitAddWorkQueues, guarded by _addThreadLockObj, and _removeList, guarded by
        /// _mainThreadLockObj.
        /// </summary>
        private static List<NORNEZAThreadWork> _workQueues = new List<NORNEZAThreadWork>();
        private static List<NORNEZAThreadWork> _waitAddWorkQueues = new List<NORNEZAThreadWork>();
        private static List<NORNEZAThreadWork> _removeList = new List<NORNEZAThreadWork>();

        private static bool _isStop = false;

        private static Thread _mainThread = null;
        private static object _mainThreadLockObj = new object();
        private static object _addThreadLockObj = new object();

        private static int MainThreadSleepTime = 10000;
        /// <summary>
        /// 启动工作线程池
        /// </summary>
        /// <param name="isMainThreadByBackground">是否开启主线程是后台线程</param>
        public static void Start(bool isMainThreadByBackground = false)
        {
            // Each call creates and starts a new loop thread and overwrites _mainThread. When the
            // thread is a background thread, it does not keep the process alive.
            DoStartThread(isMainThreadByBackground);
        }

        /// <summary>
        /// 停止工作线程池
        /// </summary>
        public static void Stop()
        {
            // After this flag is set the loop returns on its next pass. The thread is not
            // aborted: .NET has no Thread.Abort, and the loop ends on the flag.
            lock (_mainThreadLockObj)
            {
                _isStop = true;
            }
        }

        /// <summary>
        /// 停止某个任务
        /// </summary>
        /// <param name="work"></param>
        public static void Stop(NORNEZAThreadWork work)
        {
            lock (_mainThreadLockObj)
            {
                // Only queues the removal. The item leaves _workQueues at the start of the next
                // pass, and a run already handed to the ThreadPool still completes.
                _removeList.Add(work);
            }
        }
        
        public static void AddWorkThread(NORNEZAThreadWork work)
        {
            // DateTime.MinValue means "keep the RunTime already in the work"; the parameterless
            // NORNEZAThreadWork constructor sets that to the moment of construction. A work whose
            // RunTime is still MinValue when the loop reaches it is marked Stop and removed
            // without running.
            AddWorkThread(DateTime.MinValue, work);
        }

        public static void AddWorkThread(DateTime runTime, NORNEZAThreadWork work)
        {
            if (runTime != DateTime.MinValue)
                work.RunTime = runTime;
            lock (_addThreadLockObj)
            {
                _waitAddWorkQueues.Add(work);
            }
        }

        private static void DoStartThread(bool isBackground)
        {
            _mainThread = new Thread(DoThreadWork);
            _mainThread.IsBackground = isBackground;
            _mainThread.Start();
        }

        private static void DoThreadWork()
        {
            while (!_isStop)
            {
                try
                {
                    //先加清理队列
                    lock (_mainThreadLockObj)
                    {
                        if (_removeList != null && _removeList.Count > 0)
                        {
                            // Each removal request drops one matching entry, so a work added twice
                            // needs two requests. Removals run before additions, so a work that is
                            // stopped and then re-added within one interval stays in the list.
                            foreach (var item in _removeList)
                                _workQueues.Remove(item);
                            _removeList.Clear();
                        }
                    }

                    //加入工作队列
                    lock (_addThreadLockObj)
                    {
                        if (_waitAddWorkQueues != null && _waitAddWorkQueues.Count > 0)
                        {
                            foreach (var item in _waitAddWorkQueues)
                                _workQueues.Add(item);
                        }
                        _waitAddWorkQueues.Clear();
                    }

                    //增加工作链表
                    if (_workQueues != null && _workQueues.Count > 0)
                    {
                        lock (_mainThreadLockObj)
                        {
                            var now = DateTime.Now.ToLocalTime();
                            foreach (var item in _workQueues)
                            {
                                // Goes on only for non-null items whose state is neither Running
                                // nor Stop, so a run that is still pending or executing is never
                                // queued twice.
                                if ((item != null && item.ThreadState != ThreadState.Running)==false || item.ThreadState == ThreadState.Stop)
                                    continue;

                                if (_isStop)
                                    break;

                                var itemRunTm = item.RunTime;
                                if (itemRunTm == DateTime.MinValue)
                                {
                                    item.ThreadState = ThreadState.Stop;
                                    _removeList.Add(item);
                                    continue;
                                }
                                if(itemRunTm <= now)
                                {
                                    item.ThreadState = ThreadState.Running;
                                    //放在线程池里执行
                                    ThreadPool.QueueUserWorkItem(InternelExecuteWork, item);
                                }

                            }
                            // Stop is observed here, inside a cycle with work, and by an idle loop
                            // when it wakes.
                            if (_isStop)
                                return;
                        }
                    }
                }
                catch { }
                // Any exception in a pass is swallowed by the empty catch above, and the loop
                // continues after this sleep.
                if (_workQueues == null || _workQueues.Count == 0)
                    Thread.Sleep(MainThreadSleepTime);
                else
                    Thread.Sleep(3000);
            }
        }

        public static void InternelExecuteWork(object obj)
        {
            NORNEZAThreadWork work = obj as NORNEZAThreadWork;
            if (work == null) return;

            try
            {
                // The next time is computed from the scheduled RunTime, not from when the run
                // finished. Example: an hourly rule with RunTime 10:00 gives 11:00 however long
                // the run took, and if 11:00 has already passed, the work is due again on the next
                // pass.
                var lastRunTm = work.RunTime;
                work.ThreadState = ThreadState.Running;
                work.Execute();

                //获取下次运行时间
                if (work.NextRunTime(ref lastRunTm))
                {
                    work.RunTime =lastRunTm;
                    work.ThreadState = ThreadState.Wait;
                }
                else
                {
                    // A false result ends the work, because there is no rule or the rule found no
                    // later time. The work is marked Stop and queued for removal.
                    work.ThreadState = ThreadState.Stop;
                    lock (_mainThreadLockObj)
                    {
                        _removeList.Add(work);
                    }
                }

            }
            catch
            {
                // An exception from Execute or from the rule also queues the work for removal, but
                // leaves its state as Wait.
                lock (_mainThreadLockObj)
                {
                    _removeList.Add(work);
                }
                work.ThreadState = ThreadState.Wait;
            } 
        }

    }
}
