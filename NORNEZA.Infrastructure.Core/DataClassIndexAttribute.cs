namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 为指定的实体类设置联合索引
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class, Inherited = true
		, AllowMultiple =true)]
	public class DataClassIndexAttribute : System.Attribute
	{
		private string[] _fields = null;
		private bool _isUnique = false;

		/// <summary>
		/// 索引字段列表
		/// </summary>
		[System.ComponentModel.Description("索引字段列表")]
		public string[] Fields
		{
			get
			{
				return _fields;
			}
		}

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
		/// 构造函数
		/// </summary>
		/// <param name="fields">索引字段列表</param>
		/// <param name="isUnique">是否唯一索引</param>
		public DataClassIndexAttribute(string[] fields, bool isUnique)
		{
			// A null or empty field list throws at the point the attribute is read through
			// reflection, not at compile time.
			if (fields == null || fields.Length == 0)
				throw new System.Exception("参数异常");

			this._fields = fields;
			this._isUnique = isUnique;
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="fields">索引字段列表</param>
		public DataClassIndexAttribute(string[] fields)
			: this(fields, false)
		{ }
	}
}
