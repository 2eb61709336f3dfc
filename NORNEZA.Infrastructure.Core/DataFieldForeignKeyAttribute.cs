/*
 * Records a navigation field name, an optional master field name and a one-to-one flag for a
 * property. The full constructor rejects a null or empty navigation name with a plain Exception,
 * and the short constructor fills the master name with an empty string.
 */
namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据关联导航字段标记
	/// 必须标记到实体属性
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class DataFieldForeignKeyAttribute : System.Attribute
	{
		private string _navFieldName = null;
		private string _masterFieldName = string.Empty;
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
		/// 主表导航字段名称
		/// </summary>
		[System.ComponentModel.Description("主表导航字段名称")]
		public string MasterFieldName
		{
			get { return _masterFieldName; }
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
		/// <param name="navFieldName">导航字段名称</param>
		/// <param name="masterFieldName">主表导航字段名称</param>
		public DataFieldForeignKeyAttribute(string navFieldName, string masterFieldName, bool isOneOnOne = false)
		{
			// Only the navigation name is validated. A null master name passed directly is stored
			// as null, whereas the short constructor always passes string.Empty.
			if (string.IsNullOrEmpty(navFieldName))
				throw new System.Exception("参数异常");

			this._navFieldName = navFieldName;
			this._masterFieldName = masterFieldName;
			this._isOneOnOne = isOneOnOne;
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="navFieldName">导航字段名称</param>
		public DataFieldForeignKeyAttribute(string navFieldName, bool isOneOnOne = false)
			: this(navFieldName, string.Empty, isOneOnOne)
		 { }
	}
}
