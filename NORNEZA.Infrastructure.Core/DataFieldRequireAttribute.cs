namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据字段必填标记
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class DataFieldRequireAttribute : System.Attribute
	{
		private bool _isRequire = true;

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="isRequire">是否非空</param>
		public DataFieldRequireAttribute(bool isRequire)
		{
			this._isRequire = isRequire;
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		public DataFieldRequireAttribute()
			: this(true)
		{

		}

		/// <summary>
		/// 是否必填
		/// </summary>
		public bool IsRequire
		{
			get
			{
				return _isRequire;
			}
		}
	}
}
