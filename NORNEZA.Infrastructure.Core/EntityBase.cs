/*
 * Defines the shared entity base. The generic class holds the key, soft-delete flag, organization,
 * flow status, audit timestamps and user ids, a connection string, a task id and navigation
 * properties, plus a parameter view over Nav_SysParams that is built on first read. The Guid-keyed
 * subclass fills in a new ID and the local time for both timestamps when it is constructed.
 * Subclasses use these as plain properties, and SysParams is the only one with logic in its
 * getter.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.ComponentModel;
using System.Reflection;


namespace NORNEZA.Infrastructure.Core
{
    public abstract class EntityBase<TKey> : ICloneable
    {
        public EntityBase()
        {
            FLOW_STATUS = 0;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the Nav_SysParams list, the
        /// Nav_Org object and any parameter dictionary already built on the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        [Description("主键")]
        public TKey ID { get; set; }

        /// <summary>
        /// 删除为true
        /// </summary>
        [Description("逻辑删除")]
        public bool IS_DELETED { get; set; }

        /// <summary>
        /// 组织ID
        /// </summary>
        [Description("组织ID")]
        public Guid? ORG_ID { get; set; }

        /// <summary>
        /// 实体组织类型
        /// </summary>
        [Description("实体组织类型")]
        public int ENTITY_ORG_TPYE { get; set; }

        /// <summary>
        /// 窗体模板ID
        /// </summary>
        [Description("窗体模板ID")]
        public Guid? FORM_ID { get; set; }

        /// <summary>
        /// 审核状态
        /// </summary>
        [Description("审核状态")]
        public int FLOW_STATUS { get; set; }

        /// <summary>
        /// 送审状态
        /// </summary>
        [Description("送审状态")]
        public int FLOW_SEND_STATUS { get; set; }

        /// <summary>
        /// 流程ID
        /// </summary>
        [Description("流程ID")]
        public Guid? FLOW_ID { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [Description("创建时间")]
        public DateTime? CREATE_TIME { get; set; }

        /// <summary>
        /// 修改时间
        /// </summary>
        [Description("修改时间")]
        public DateTime? MODIFY_TIME { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        [Description("创建人")]
        public Guid? CREATER_ID { get; set; }

        /// <summary>
        /// 修改人
        /// </summary>
        [Description("修改人")]
        public Guid? MODIFIER_ID { get; set; }

        /// <summary>
        /// 数据库连接
        /// </summary>
        [Description("数据库连接")]
        public string DbConn { get; set; }


        //导航属性
        /// <summary>
        /// 组织
        /// </summary>
        [Description("组织")]
        public virtual T_FM_ORGANIZATION Nav_Org { get; set; }

        /// <summary>
        /// 消息ID
        /// </summary>
        [Description("消息ID")]
        public Guid TaskID { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        [JsonIgnore]
        [Description("参数")]
        public object SysParams
        {
            // Built once and then cached. A null Nav_SysParams is first replaced by an empty list,
            // so the dictionary always gets a list. Assigning a new Nav_SysParams later does not
            // rebuild the cached dictionary.
            get
            {
                if (_parmDic == null)
                {
                    if (this.Nav_SysParams == null)
                        this.Nav_SysParams = new List<T_PF_PARAM>();
                    this._parmDic = new ParamDynamicDictionary(this.Nav_SysParams, this);
                }

                return this._parmDic;
            }
        }

        [JsonIgnore]
        private ParamDynamicDictionary _parmDic = null;


        /// <summary>
        /// 系统参数
        /// </summary>
        [Description("系统参数")]
        public virtual List<T_PF_PARAM> Nav_SysParams { get; set; }

    }

    /// <summary>
    /// 以Guid为主键的实体基类
    /// </summary>
    public abstract class EntityBase : EntityBase<Guid>
    {
        /// <summary>
        /// DateTime.Now is read separately for each timestamp, so CREATE_TIME and MODIFY_TIME can
        /// differ by a few ticks.
        /// </summary>
        public EntityBase()
        {
            //设置主键默认值
            this.ID = Guid.NewGuid();
            IS_DELETED = false;
            CREATE_TIME = DateTime.Now;
            MODIFY_TIME = DateTime.Now;
        }

        /// <summary>
        /// 返回实体字符串
        /// </summary>
        /// <returns></returns>
        public virtual string ToString()
        {
            StringBuilder builder = new StringBuilder("");
            builder.Append("{");
            //获取所有属性
            Type entityType = this.GetType();
            // Each public instance property is written as "Name": followed by the value's ToString
            // and a line break, with no commas, and with nothing after the colon for null; for
            // example, ID gives "ID":<guid> on its own line. Reading every getter includes
            // SysParams, so this call creates Nav_SysParams and the cached dictionary when they
            // did not exist yet.
            PropertyInfo[] properties = entityType.GetProperties(BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo property in properties)
            {
                //获取属性值
                object propertyValue = property.GetValue(this, null);
                builder.Append("\"");
                builder.Append(property.Name);
                builder.Append("\":");
                if (propertyValue != null)
                {
                    builder.Append(propertyValue.ToString());
                }
                else
                {
                    builder.Append("");
                }
                builder.AppendLine("");
            }
            builder.Append("}");
            return builder.ToString();
        }
    }
}
