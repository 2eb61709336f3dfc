/*
 * Records an ID field name, an optional navigation field name and a one-to-one flag for a
 * property. The ID name is mandatory, while the navigation name may be empty or null.
 */
namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据关联导航字段标记(通过ID字段关联)
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class DataFieldForeignKeyForMasterAttribute : System.Attribute
	{
		private string _navFieldName = null;
		private string _idFieldName = null;
		private bool _isOneOnOne = false;

		/// <summary>
		/// 导航字段名称
		/// </summary>
		[System.ComponentModel.Description("导航字段名称")]
		public string NavFieldName
		{
			get { return _navFieldName; }
		}

		/// <summary>
		/// ID字段名称
		/// </summary>
		[System.ComponentModel.Description("ID字段名称")]
		public string IdFieldName
		{
			get { return _idFieldName; }
		}

		/// <summary>
		/// 是否一对一
		/// </summary>
		[System.ComponentModel.Description("是否一对一")]
		public bool IsOneOnOne
		{
			get { return _isOneOnOne; }
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="idFieldName">ID字段名称</param>
		/// <param name="navFieldName">导航字段名称</param>
		public DataFieldForeignKeyForMasterAttribute(string idFieldName, string navFieldName, bool isOneOnOne = false)
		{
			// Note the argument order: the ID name comes first and the navigation name second. A
			// null or empty ID name throws a plain System.Exception before any field is set.
			if (string.IsNullOrEmpty(idFieldName))
				throw new System.Exception("参数异常");

			// The navigation name is not checked, so the one-argument constructor stores
			// string.Empty and a null passed directly stays null.
			this._navFieldName = navFieldName;
			this._idFieldName = idFieldName;
			this._isOneOnOne = isOneOnOne;
		}

		/// <summary>
		/// 构造函数
		/// </summary>
        /// <param name="idFieldName">ID字段名称</param>
		/// <param name="isOneOnOne">是否一对一</param>
		public DataFieldForeignKeyForMasterAttribute(string idFieldName, bool isOneOnOne = false)
			: this(idFieldName, string.Empty, isOneOnOne)
		 { }
	}
}
