/*
 * Reflection helpers. One resolves a type from a name by widening the search across loaded
 * assemblies. The other lists a type's public methods that carry FuctionDescAttribute as
 * FuctionAttrDesc records, each with the name, type and description of every parameter. Parameter
 * descriptions are taken from the attribute by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NORNEZA.Infrastructure.Core.Refctor
{
    /// <summary>
    /// 反射操作类
    /// </summary>
    public static class ReflectHelper
    {
         /// <summary>
         /// Find the EntityType based on class name in the current application domain.
         /// </summary>
         /// <param name="typeName">A string represents the name of the class</param>
         /// <returns>A EntityType</returns>
        public static Type FindTypeInCurrentDomain(this string typeName)
        {
            // Lookups run in order and return on the first hit. First comes Type.GetType, which
            // for a name without an assembly searches the calling assembly and the core library.
            // Then come the entry assembly, each loaded assembly by full name, and finally every
            // type by simple Name. Example: "NORNEZA.Infrastructure.Core.T_FM_ORGANIZATION" is
            // found by a full-name step, while "T_FM_ORGANIZATION" matches only in the last scan.
            Type targetClass = null;

            //首先查看正在执行的程序集
            targetClass = Type.GetType(typeName);

            if (targetClass != null)
            {
                return targetClass;
            }


            //查看程序入口程序集
            if (Assembly.GetEntryAssembly() != null)
            {
                targetClass = Assembly.GetEntryAssembly().GetType(typeName);

                if (targetClass != null)
                {
                    return targetClass;
                }

            }


            //查看当前程序集
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            int length = assemblies.Length;

            for (int i = 0; i < length; i++)
            {
                targetClass = assemblies[i].GetType(typeName);

                if (targetClass != null)
                {
                    return targetClass;
                }
            }

            //循环遍历程序集中的类
            for (int i = 0; i < length; i++)
            {
                // An assembly with unloadable types still gives the types that did load.
                Type[] types;
                try
                {
                    types = assemblies[i].GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                // Names are compared case-sensitively, and the first match in assembly order wins,
                // so classes sharing a simple name in different namespaces resolve to whichever is
                // seen first.
                for (int j = types.Length, index = 0; index < j; index++)
                {
                    if (types[index].Name.Equals(typeName))
                    {
                        return types[index];
                    }
                }

            }

            // Still null at this point, so callers get null when nothing matched.
            return targetClass;

        }

        #region attr解析
        #region get Func attr
        /// <summary>
        /// 扫描Type 获取方法上的Attr
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<FuctionAttrDesc> GetClassMethodAttr(Type type)
        {
            List<FuctionAttrDesc> fuctionAttrDescList = new List<FuctionAttrDesc>();
            // GetMethods returns public instance and static methods, including inherited ones.
            MethodInfo[] methodInfoList =  type.GetMethods();
            if (methodInfoList.Any())
            {
                foreach (MethodInfo methodInfo in methodInfoList)
                {
                    // Inherited attributes are counted too. A method is described only when
                    // exactly one FuctionDescAttribute is found.
                    object[] objs =  methodInfo.GetCustomAttributes(typeof(FuctionDescAttribute), true);
                    if (objs.Length == 1)
                    {
                        //获取参数信息和名字
                        ParameterInfo[] parameterInfoArray = methodInfo.GetParameters();

                        var classAttr = (FuctionDescAttribute)objs[0];
                        FuctionAttrDesc fuctionAttrDesc = new FuctionAttrDesc();
                        fuctionAttrDesc.AttrName = classAttr.FucName;
                        fuctionAttrDesc.FuncName = methodInfo.Name;
                        fuctionAttrDesc.Parmaters = new List<ParmaterModel>();
                        for (int i = 0; i < parameterInfoArray.Length; i++)
                        {
                            ParmaterModel parmaterModel = new ParmaterModel();
                            parmaterModel.ParmaterName = parameterInfoArray[i].Name;
                            // Type.Name has no namespace and shows generics with a backtick arity,
                            // such as List`1.
                            parmaterModel.ParmaterType = parameterInfoArray[i].ParameterType.Name;
                            // Descriptions are matched by position, and ParmaterAttr stays null
                            // when the attribute lists fewer. Example: three parameters with two
                            // descriptions leave the third ParmaterAttr null.
                            if (classAttr.ParamterDesc.Length  >= i + 1)
                            {
                                parmaterModel.ParmaterAttr = classAttr.ParamterDesc[i];
                            }
                            fuctionAttrDesc.Parmaters.Add(parmaterModel);
                        }
                        fuctionAttrDescList.Add(fuctionAttrDesc);
                    }

                }
            }

            return fuctionAttrDescList;
        }
        #endregion


        #endregion


    }
}
