/*
 * Holds process-wide application state in static properties: a Redis switch, a WeixinToken, five
 * free-form string variables and the current SysPermission, all shared by every caller.
 * DepartmentID is the one exception, kept in an AsyncLocal so each async flow sees its own value.
 * CurrentSession resolves an ISessionProvider from the service locator on each read and uses a
 * SimpleSession when that fails. Logger is likewise fetched from LoggerManager on each access.
 */
using System;
using NORNEZA.Infrastructure.Core;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 当前用户环境变量
    /// </summary>
    [Serializable]
    public static class AppContext
    {
        /// <summary>
        /// 是否启用Redis
        /// </summary>
        public static bool IsRedis { get; set; }
        /// <summary>
        ///微信Token
        /// </summary>
        public static WeixinToken WxToken { get; set; }

        /// <summary>
        /// A value set inside an awaited async method reaches that method's own continuations, but
        /// the caller that awaited it does not see the change.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<Guid?> _departmentID = new System.Threading.AsyncLocal<Guid?>();

        /// <summary>
        /// 当前用户所属部门; kept per request flow, so concurrent requests do not share it.
        /// </summary>
        public static Guid? DepartmentID { get { return _departmentID.Value; } set { _departmentID.Value = value; } }
        
        /// <summary>
        /// 自定义变量
        /// </summary>
        public static string CustomVariable1 { get; set; }

        /// <summary>
        /// 自定义变量
        /// </summary>
        public static string CustomVariable2 { get; set; }

        /// <summary>
        /// 自定义变量
        /// </summary>
        public static string CustomVariable3 { get; set; }

        /// <summary>
        /// 自定义变量
        /// </summary>
        public static string CustomVariable4 { get; set; }

        /// <summary>
        /// 自定义变量
        /// </summary>
        public static string CustomVariable5 { get; set; }


        private static SysPermission _sysPermission;

        /// <summary>
        /// 当前系统权限
        /// </summary>
        public static SysPermission SysPermission
        {
            get { return AppContext._sysPermission; }
            set { AppContext._sysPermission = value; }
        }

        static AppContext()
        {
            // The static constructor creates this instance once, so SysPermission stays non-null
            // until someone assigns null, and every thread shares that one object.
            AppContext._sysPermission = new SysPermission();
        }

        #region Session
        private static ISessionProvider GetSessionProvider()
        {
            ISessionProvider p = null;
            try
            {
                // An exception from the locator is swallowed, and so is a null result, so
                // CurrentSession always has a provider to call.
                p = ServiceLocator.Instance.GetService<ISessionProvider>();
            }
            catch
            {
            }
            if (p == null)
            {
                p = new SimpleSession();
            }
            return p;
        }

        /// <summary>
        /// 获取当前用户登录Session
        /// </summary>
        public static ISession CurrentSession
        {
            get
            {
                ISessionProvider provider = GetSessionProvider();
                return provider.GetSession();
            }
        }
        #endregion

        #region 日志

        /// <summary>
        /// 日志记录类
        /// </summary>
        public static ILog4netLogger Logger
        {
            get
            {
               return  LoggerManager.GetLogger();
            }
        }

        #endregion
    }
}
