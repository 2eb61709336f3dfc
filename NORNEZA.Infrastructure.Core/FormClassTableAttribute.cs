namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 呈现列表界面类的界面所属显示模块
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class, Inherited = true)]
	public class FormClassTableAttribute : System.Attribute
	{
		private string _displayName;

		/// <summary>
		/// 字段显示文本
		/// </summary>
		[System.ComponentModel.Description("字段显示文本")]
		public string DisplayName
		{
			get { return _displayName; }
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="displayName">字段显示文本</param>
		public FormClassTableAttribute(string displayName)
		{
			_displayName = displayName;
		}

		/// <summary>
		///  构造函数
		/// </summary>
		public FormClassTableAttribute()
			: this(string.Empty)
		{
		}
	}
}
