namespace NORNEZA.Infrastructure.Core
{
	/// <summary>
	/// 数据字段扩展属性
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Method, Inherited = true)]
	public class FuctionDescAttribute : System.Attribute
	{
		private string _fucName = null;
		private string[] _paramterDesc;

		/// <summary>
		/// 函数名
		/// </summary>
		[System.ComponentModel.Description("函数名")]
		public string FucName
		{
			get { return _fucName; }
		}

		/// <summary>
		/// 参数说明
		/// </summary>
		[System.ComponentModel.Description("参数说明")]
		public string[] ParamterDesc
		{
			get { return _paramterDesc; }
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="fucName">函数名</param>
		/// <param name="paramterDesc">参数说明</param>
		public FuctionDescAttribute(string fucName, params string[] paramterDesc)
		{
			this._fucName = fucName;
			this._paramterDesc = paramterDesc;
		}
	}
}
