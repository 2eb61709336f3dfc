/*
 * Holds a union key name and an optional master field name for a property. The key name must be
 * non-empty or the constructor throws a plain Exception, and the one-argument constructor sets the
 * master name to an empty string.
 */
namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据关联导航字段标记
	/// 必须标记到实体属性
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class UnionForeignKeyAttribute : System.Attribute
	{
		private string _unionKeyName = null;
		private string _masterFieldName = string.Empty;

		/// <summary>
		/// 导航字段名称
		/// </summary>
		[System.ComponentModel.Description("导航字段名称")]
		public string UnionKeyName
		{
			get { return _unionKeyName; }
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
		/// 构造函数
		/// </summary>
		/// <param name="unionKeyName">导航字段名称</param>
		/// <param name="masterFieldName">主表导航字段名称</param>
		public UnionForeignKeyAttribute(string unionKeyName, string masterFieldName)
		{
			if (string.IsNullOrEmpty(unionKeyName))
				throw new System.Exception("参数异常");

			this._unionKeyName = unionKeyName;
			// The master name is not checked, so a null passed here is stored as null.
			this._masterFieldName = masterFieldName;
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="navFieldName">导航字段名称</param>
		public UnionForeignKeyAttribute(string navFieldName)
			: this(navFieldName, string.Empty)
		 { }
	}
}
