namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 操作编码
	/// </summary>
	public class OperateCodeAttribute : System.Attribute
	{
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="code">编码</param>
		public OperateCodeAttribute(string code)
		{
			Code = code;
		}

		/// <summary>
		/// 编码
		/// </summary>
		public string Code { get; private set; }
	}
}
