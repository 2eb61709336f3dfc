/*
 * Guid-keyed base for business entities. The constructor assigns a new Guid ID, clears IS_DELETED
 * and stamps both timestamps from the local clock. ToString dumps every public instance property
 * by reflection.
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
    public abstract class MesEntityBase : EntityBase<Guid>
    {
        #region 构造方法
        public MesEntityBase()
        {
            //设置主键默认值
            this.ID = Guid.NewGuid();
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
            // Produces the same format as EntityBase's dump: "Name": plus the value text on each
            // line, no commas, and a blank after the colon for null. Reading SysParams here
            // creates Nav_SysParams when it was null.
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
