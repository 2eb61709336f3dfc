namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 字段所应用的查询界面显示名称，以及组成查询界面字段的顺序索引
	/// 必须标记到实体类
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class FormFieldQueryAttribute : System.Attribute
	{
		private string _displayName;
		private int _num;

		/// <summary>
		/// 字段显示文本
		/// </summary>
		[System.ComponentModel.Description("字段显示文本")]
		public string DisplayName
		{
			get { return _displayName; }
		}

		/// <summary>
		/// 顺序索引
		/// </summary>
		[System.ComponentModel.Description("顺序索引")]
		public int Num
		{
			get { return _num; }
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="displayName">字段显示文本</param>
		/// <param name="num">顺序索引</param>
		public FormFieldQueryAttribute(string displayName, int num)
		{
			_displayName = displayName;
			_num = num;
		}

		/// <summary>
		///  构造函数 
		/// </summary>
        /// <param name="displayName">字段显示文本</param>
		public FormFieldQueryAttribute(string displayName)
			: this(displayName, 0)
		{
			 
		}

		/// <summary>
		/// 构造函数 
		/// </summary>
		/// <param name="num">顺序索引</param>
		public FormFieldQueryAttribute(int num)
			: this(string.Empty, num)
		{
		 
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		public FormFieldQueryAttribute()
			: this(string.Empty)
		{
		}
	}
}
