namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据索引列表
	/// 必须标记到实体属性
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class DataFieldIndexAttribute : System.Attribute
	{
		private bool _isUnique = false;
		private string[] _fields = null;

		/// <summary>
		/// 是否唯一索引
		/// </summary>
		[System.ComponentModel.Description("是否唯一索引")]
		public bool IsUnique
		{
			get
			{
				return _isUnique;
			}
		}

		/// <summary>
		/// 字段列表
		/// </summary>
		[System.ComponentModel.Description("是否唯一索引")]
		public string[] Fields
		{
			get
			{
				return _fields;
			}
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="isUnique">是否唯一索引</param>
		/// <param name="fields">字段列表</param>
		public DataFieldIndexAttribute(bool isUnique, params string[] fields)
		{
			this._isUnique = isUnique;
			this._fields = fields;
		}

		/// <summary>
		///  构造函数
		/// </summary>
		public DataFieldIndexAttribute()
			: this(false,new string[0])
		{
		 
		}
	}
}
