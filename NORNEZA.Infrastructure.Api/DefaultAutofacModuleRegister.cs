using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NORNEZA.Infrastructure.Core;
using Autofac;
using Autofac.Core;

using Module = Autofac.Module;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// Scans the application base directory for assemblies matching NORNEZA.*.dll and registers their
    /// IDependInject types.
    /// </summary>
    public class DefaultAutofacModuleRegister : Module
    {
        /// <summary>
        /// Override to add registrations to the container.
        /// </summary>
        /// <remarks>
        /// Note that the ContainerBuilder parameter is unique to this module.
        /// default register
        /// </remarks>
        /// <param name="builder">The builder through which components can be
        /// registered.</param>
        protected override void Load(ContainerBuilder builder)
        {

            #region default register
            //只载入框架关键的dll
            var libAssemblyNames = Directory.GetFiles(System.AppContext.BaseDirectory, "NORNEZA.*.dll")
                             .Select(m => Assembly.LoadFrom(m)).ToArray();

            // Every matching type is exposed under all its interfaces with one instance per
            // lifetime scope, which per web request means one per request. A type implementing
            // several interfaces shares that instance across them.
            builder.RegisterAssemblyTypes(libAssemblyNames)
                 .Where(t => typeof(IDependInject).IsAssignableFrom(t))
                 .AsImplementedInterfaces().InstancePerLifetimeScope();
            #endregion

        }
    }
}
