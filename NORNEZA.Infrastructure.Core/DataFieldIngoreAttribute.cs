namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 忽略不写入数据库字段
	/// 必须标记到实体属性
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class DataFieldIngoreAttribute : System.Attribute
	{
		/// <summary>
		/// 构造函数
		/// </summary>
		public DataFieldIngoreAttribute()
		{
		 
		}
	}
}
