/*
 * Int32-keyed counterpart of MesEntityBase. It sets the delete flag and both timestamps and gives
 * the same reflection dump, but it assigns no key.
 */
using System;
using System.Text;
using System.Reflection;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 系统实体基类
    /// </summary>
    /// <remarks>系统所有业务实体请继承此类型</remarks>
    public abstract class MesIntEntityBase : EntityBase<Int32>
    {
        #region 构造方法
        /// <summary>
        /// 构造函数
        /// </summary>
        public MesIntEntityBase()
        {
            // ID keeps the int default of 0 here, so every new instance starts with the same key
            // until it is set.
            IS_DELETED = false;
            CREATE_TIME = DateTime.Now;
            MODIFY_TIME = DateTime.Now;
        }
        #endregion

        #region 自定义方法
        /// <summary>
        /// 返回实体字符串
        /// </summary>
        /// <returns></returns>
        public virtual string ToString()
        {
            StringBuilder uOut = new StringBuilder("");
            uOut.Append("{");
            //获取所以属性
            Type type = this.GetType();
            // Writes "Name": plus the value's text for each public instance property, one per
            // line, with no separators. A null value leaves nothing after the colon.
            PropertyInfo[] pInfoArr = type.GetProperties(BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo p in pInfoArr)
            {
                //获取属性值
                object value = p.GetValue(this, null);
                uOut.Append("\"");
                uOut.Append(p.Name);
                uOut.Append("\":");
                if (value != null)
                {
                    uOut.Append(value.ToString());
                }
                else
                {
                    uOut.Append("");
                }
                uOut.AppendLine("");
            }
            uOut.Append("}");
            return uOut.ToString();
        }
        #endregion


    }
}
