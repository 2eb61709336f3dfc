namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据字段精度标记
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, Inherited = true)]
	public class DataFieldLengthAttribute : System.Attribute
	{
		private int _length = 0;

		/// <summary>
		/// 字段长度
		/// </summary>
		[System.ComponentModel.Description("字段长度")]
		public int Length
		{
			get
			{
				return _length;
			}
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="length">数据长度</param>
		public DataFieldLengthAttribute(int length)
		{
			this._length = length;
		}
	}
}
