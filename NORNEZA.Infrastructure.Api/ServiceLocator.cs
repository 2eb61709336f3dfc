/*
 * Process-wide service resolver whose root Autofac container is built once, from
 * DefaultAutofacModuleRegister, when the type is first used. GetService prefers the current
 * request's services, reached through this namespace's static HttpContext. It falls back to the
 * root container outside a request or before Register has been called.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using System;

namespace NORNEZA.Infrastructure.Api
{
    public sealed class ServiceLocator
    {
        private IServiceProvider _autofacServiceProvider = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        private ServiceLocator()
        {
            //autofac替代了 默认服务容器
            var builder = new ContainerBuilder();
            //创建容器模型
            builder.RegisterModule<DefaultAutofacModuleRegister>();
            //构建容器
            var container = builder.Build();

            _autofacServiceProvider = new AutofacServiceProvider(container);
        }

        /// <summary>
        /// Built eagerly at type initialization; an exception thrown while building the container
        /// surfaces as a TypeInitializationException on later access.
        /// </summary>
        private static readonly ServiceLocator s_Instance = new ServiceLocator();
        /// <summary>
        /// 实例
        /// </summary>
        public static ServiceLocator Instance => s_Instance;

        /// <summary>
        /// 获取服务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetService<T>()
        {
            // Inside a request, scoped services come from that request's scope. A type that is not
            // registered yields null from either provider.
            if (HttpContext.Current != null && HttpContext.Current.RequestServices != null)
                return (T)HttpContext.Current.RequestServices.GetService(typeof(T));
            else if (_autofacServiceProvider != null)
                return (T)_autofacServiceProvider.GetService(typeof(T));
            else
                return default(T);
        }
    }
}
