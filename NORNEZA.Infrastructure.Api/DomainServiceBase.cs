/*
 * Gives domain services a base class that holds an injected unit of work and also runs raw ADO.NET
 * commands on connections it opens itself. Members without "ByConn" in their name pass their work
 * to the unit of work. "ByConn" members build a provider connection with GetDbConnection and a
 * command with GetDbCommand, run the command, and dispose the connection in a finally block unless
 * the caller passes close = false. The paging and count helpers wrap the caller's SQL in Oracle or
 * PostgreSQL text. GetRuleCodes reads free serial rows and can mark them taken; it passes close =
 * false to both calls so the read and the update share one connection, which it disposes itself.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;


namespace NORNEZA.Infrastructure.Api
{
	/// <summary>
	/// 领域服务基类
	/// </summary>
	public class DomainServiceBase : IDomainService, IDependInject
	{
		#region 数据访问工作单元			

		/// <summary>
		/// Unit of work supplied at construction; nothing in this class replaces it, so every
		/// delegating member uses the same instance.
		/// </summary>
		IUnitOfWork _unitOfWork;

		/// <summary>
		/// 构造函数
		/// </summary>
		public DomainServiceBase(IUnitOfWork unitOfWork)
		{
			_unitOfWork = unitOfWork;
		}

		/// <summary>
		/// 数据上下文对象
		/// </summary>
		protected IUnitOfWork UnitOfWork
		{
			get
			{
				return _unitOfWork;
			}
		}
		#endregion


		/// <summary>
		/// 抛出异常
		/// </summary>
		/// <param name="code"></param>
		public void ThrowError(string code, params object[] objs)
		{
			// Passes the code and its format arguments on to LibMessageUtils.ThrowError; whether
			// and how an exception is raised is decided there.
			LibMessageUtils.ThrowError(code, objs);
		}


		#region 数据库访问：增删改


		/// <summary>
		/// 执行增删改SQL语句
		/// </summary>
		/// <param name="sql">SQL语句</param>
		/// <param name="parameters">参数数组</param>
		/// <returns>受影响行数</returns>
		public int ExecuteSqlCommand(string sql, params object[] parameters)
		{
			// Runs on the unit of work's own connection and transaction handling, not on a
			// connection opened by this class.
			return UnitOfWork.ExecuteSqlCommand(sql, parameters);
		}

		/// <summary>
		/// Same as the overload above, but the TransactionalBehavior is passed through to the unit
		/// of work unchanged.
		/// </summary>
		public int ExecuteSqlCommand(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters)
		{
			return UnitOfWork.ExecuteSqlCommand(transactionalBehavior, sql, parameters);
		}

		/// <summary>
		/// 执行SQLReader
		/// </summary>
		/// <param name="sql">SQL</param>
		/// <param name="readerColumns">结果集列定义</param>
		/// <param name="readerAction">对DataReader的处理方式</param>
		public void ExecuteReader(string sql, ReaderColumn[] readerColumns, Action<DbDataReader> readerAction)
		{
			// These reader overloads open nothing themselves; the unit of work runs the SQL and
			// hands its reader to readerAction.
			UnitOfWork.ExecuteReader(sql, readerColumns, readerAction);
		}

		/// <summary>
		/// 执行SQLReader
		/// </summary>
		/// <param name="sql">SQL</param>
		/// <param name="readerColumns">结果集列定义</param>
		/// <param name="parameters">参数</param>
		/// <param name="readerAction">对DataReader的处理方式</param>
		public void ExecuteReader(string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction)
		{

			UnitOfWork.ExecuteReader(sql, readerColumns, parameters, readerAction);

		}

		/// <summary>
		/// 执行SQLReader
		/// </summary>
		/// <param name="sql">SQL</param>
		/// <param name="readerColumns">结果集列定义</param>
		/// <param name="parameters">参数</param>
		/// <param name="readerAction">对DataReader的处理方式</param>
		public void ExecuteReader(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<System.Data.Common.DbDataReader> readerAction)
		{

			UnitOfWork.ExecuteReader(commandType, sql, readerColumns, parameters, readerAction);

		}

		/// <summary>
		/// 执行查询语句，返回指定类型的列表
		/// </summary>
		/// <param name="elementType">类型名称</param>
		/// <param name="sql">SQL语句</param>
		/// <param name="readerColumns">参数</param>
		/// <param name="parameters">参数</param>
		/// <returns>List</returns>
		public IEnumerable SqlQuery(Type elementType, string sql, ReaderColumn[] readerColumns, params object[] parameters)
		{
			// Returns the sequence the unit of work builds for elementType; readerColumns and
			// parameters are passed through unchanged.
			return UnitOfWork.SqlQuery(elementType, sql, readerColumns, parameters);
		}


		/// <summary>
		/// 初始化数据库连接
		/// </summary>
		/// <param name="dataBaseType"></param>
		/// <param name="connString"></param>
		/// <returns></returns>
		public DbConnection InitDbConnection(DataBaseType dataBaseType, string connString)
		{
			// GetDbConnection builds a new object on every path, so this check does not fire for
			// it. The connection comes back unopened, and the caller owns it and must dispose it.
			var conn = GetDbConnection(dataBaseType, connString);
			if (conn == null) throw new Exception("连接失败");
			return conn;
		}


		/// <summary>
		/// 有结果返回的代码执行
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="sql"></param>
		/// <param name="readerColumns"></param>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public int ExecuteNonQuery(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters)
		{
			return UnitOfWork.ExecuteNonQuery(commandType, sql, readerColumns, parameters);
		}







		/// <summary>
		/// 执行SQLNonQuery,并指定数据库连接走
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="connString"></param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		public void ExecuteNonQueryByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters)
		{
			// The new connection is passed on with close left at true, so the overload below
			// disposes it; that overload's row count is dropped here.
			var conn = GetDbConnection(dataBaseType, connString);
			ExecuteNonQueryByConn(dataBaseType, conn, commandType, sql, dbParameters);
		}


		/// <summary>
		/// 执行SQLNonQuery,并指定数据库连接走
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="conn"></param>
		/// <param name="close">是否关闭连接</param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		public int ExecuteNonQueryByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, bool close = true)
		{
			try
			{
				// Opens the connection only when it is closed, so a caller can pass one that is
				// already open, as GetRuleCodes does, and go on using it afterwards.
				if (conn.State == ConnectionState.Closed) conn.Open();

				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						// Returns the provider's affected-row count; the 0 at the end is reached
						// only if no command was built.
						return cmd.ExecuteNonQuery();
					}

				}
			}
			finally
			{
				// With close false the connection stays open and belongs to the caller.
				// GetRuleCodes relies on this to run its update on the connection it read from.
				if (close)
				{
					if (conn != null) conn.Dispose();
				}
			}
			return 0;
		}



		/// <summary>
		/// 执行SQLReader,并指定数据库连接走
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="connString"></param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		/// <param name="readerAction"></param>
		public void ExecuteReaderByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction)
		{
			// A fresh, closed connection is made for each call, so the unconditional Open below is
			// valid; the finally block always disposes it.
			var conn = GetDbConnection(dataBaseType, connString);
			try
			{
				conn.Open();
				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						// The reader is disposed as soon as readerAction returns, so the callback
						// must read every row it needs before returning and must not keep the
						// reader.
						using (var reader = cmd.ExecuteReader())
						{
							if (readerAction != null) readerAction(reader);
						}
					}
				}
			}
			finally
			{
				if (conn != null) conn.Dispose();
			}

		}

		/// <summary>
		/// Returns the first column of the first row; ExecuteScalar gives null when the result has
		/// no rows. The connection is made and disposed within the call.
		/// </summary>
		public object ExecuteScalarByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters)
		{
			var conn = GetDbConnection(dataBaseType, connString);
			try
			{
				conn.Open();
				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						return cmd.ExecuteScalar();
					}

				}
			}
			finally
			{
				if (conn != null) conn.Dispose();
			}

			return null;
		}


		/// <summary>
		/// 执行ExecuteScalar,并指定数据库连接走
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="conn"></param>
		/// <param name="close">是否要关闭connect</param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		public object ExecuteScalarByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, bool close = true, params DbParameter[] dbParameters)
		{
			// A null connection is rejected before any work starts.
			if (conn == null) throw new Exception("数据库连接对象不能为空");

			try
			{
				if (conn.State == ConnectionState.Closed) conn.Open();

				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						return cmd.ExecuteScalar();

					}

				}
			}
			finally
			{
				if (close)
				{
					if (conn != null) conn.Dispose();
				}
			}

			return null;
		}

		/// <summary>
		/// 执行SQLReader,并指定数据库连接走
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="conn"></param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		/// <param name="readerAction"></param>
		/// <param name="close"></param>
		public void ExecuteReaderByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction, bool close = true)
		{
			// Same flow as the connection-string overload, but on the caller's connection; with
			// close false the connection stays open, as in GetRuleCodes.
			try
			{

				if (conn.State == ConnectionState.Closed) conn.Open();

				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						using (var reader = cmd.ExecuteReader())
						{
							if (readerAction != null) readerAction(reader);
						}
					}

				}
			}
			finally
			{
				if (close)
				{
					if (conn != null) conn.Dispose();
				}

			}

		}


		/// <summary>
		/// 执行SQLReader,指定查询页数,页数为空不查询
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="connString"></param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageLimit"></param>
		/// <param name="readerAction"></param>
		public void ExecuteReaderPageByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction)
		{
			// A page size of zero is rejected, and a page index of zero or below is treated as
			// page 1. Example: pageIndex 3 with pageLimit 20 gives start 40 and end 60.
			if (pageLimit == 0) throw new Exception("请填写每页条数");
			if (pageIndex <= 0) pageIndex = 1;
			var start = (pageIndex - 1) * pageLimit;
			var end = (pageIndex) * pageLimit;

			if (dataBaseType == DataBaseType.Oracle)
			{
				// {1} is start and {2} is end. The inner query keeps rows with ROWNUM <= 60 and
				// the outer query keeps RN > 40, which is rows 41 to 60. Row order comes from
				// whatever ORDER BY the caller's SQL has.
				sql = string.Format("SELECT* FROM(SELECT A.*, ROWNUM RN FROM({0}) A WHERE ROWNUM <= {2}) WHERE RN > {1}", sql, start, end);
			}
			else if (dataBaseType == DataBaseType.Postgresql)
			{
				// Appends LIMIT 20 OFFSET 40 for the same example, selecting the same rows 41 to
				// 60. The caller's SQL must end where a LIMIT clause may follow.
				sql = string.Format("{0} LIMIT {1} OFFSET {2}", sql, pageLimit, start);
			}
			else
			{
				// Any other database type throws before a connection is created.
				throw new Exception("不支持的数据库类型");
			}


			var conn = GetDbConnection(dataBaseType, connString);
			try
			{
				conn.Open();
				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						using (var reader = cmd.ExecuteReader())
						{
							if (readerAction != null) readerAction(reader);
						}
					}
				}
			}
			finally
			{
				if (conn != null) conn.Dispose();
			}

		}


		/// <summary>
		/// 执行SQLReader,指定查询页数,页数为空不查询
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="conn"></param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageLimit"></param>
		/// <param name="readerAction"></param>
		public void ExecuteReaderPageByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction, bool close = true)
		{

			// A null connection is rejected before the SQL is rewritten or opened.
			if (conn == null) throw new Exception("数据库连接对象不能为空");


			if (pageLimit == 0) throw new Exception("请填写每页条数");
			if (pageIndex <= 0) pageIndex = 1;
			var start = (pageIndex - 1) * pageLimit;
			var end = (pageIndex) * pageLimit;

			if (dataBaseType == DataBaseType.Oracle)
			{
				if (pageIndex <= 0) pageIndex = 1;
				sql = string.Format("SELECT* FROM(SELECT A.*, ROWNUM RN FROM({0}) A WHERE ROWNUM <= {2}) WHERE RN > {1}", sql, start, end);
			}
			else if (dataBaseType == DataBaseType.Postgresql)
			{
				sql = string.Format("{0} LIMIT {1} OFFSET {2}", sql, pageLimit, start);
			}
			else
			{
				throw new Exception("不支持的数据库类型");
			}


			try
			{
				// Opens only a closed connection, so an open one passed with close false can be
				// used again by the caller.
				if (conn.State == ConnectionState.Closed) conn.Open();
				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						using (var reader = cmd.ExecuteReader())
						{
							if (readerAction != null) readerAction(reader);
						}
					}
				}
			}
			finally
			{
				if (close)
				{
					if (conn != null) conn.Dispose();
				}

			}

		}

		/// <summary>
		///获取sql查询的总条数
		/// </summary>
		/// <param name="commandType"></param>
		/// <param name="dataBaseType"></param>
		/// <param name="connString"></param>
		/// <param name="sql"></param>
		/// <param name="dbParameters"></param>
		/// <returns></returns>
		public int GetSqlCountByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters)
		{


			if (dataBaseType == DataBaseType.Oracle)
			{
				// Numbers every row and takes the largest number. When there are no rows, MAX
				// gives NULL, which the DBNull check below turns into a count of 0.
				sql = string.Format("SELECT Max(RN) As SQLCOUNT FROM(SELECT A.*, ROWNUM RN FROM({0}) A )", sql);
			}
			else if (dataBaseType == DataBaseType.Postgresql)
			{
				// Wraps the caller's SQL as a subquery aliased A; COUNT gives 0 for no rows.
				sql = "SELECT COUNT(1) FROM(" + sql + ") A";
			}
			else
			{
				throw new Exception("不支持的数据库类型");
			}

			int count = 0;
			var conn = GetDbConnection(dataBaseType, connString);
			try
			{
				conn.Open();
				if (conn != null)
				{
					var cmd = GetDbCommand(dataBaseType, conn, sql, dbParameters);
					if (cmd != null)
					{
						cmd.CommandType = commandType;
						using (var reader = cmd.ExecuteReader())
						{
							// Each row overwrites count, so the last non-null value wins; both
							// wrappers produce a single row.
							while (reader.Read())
							{
								object obj = reader.GetValue(0);
								if (obj != null && obj != DBNull.Value) count = Convert.ToInt32(obj);
							}
						}
					}
				}
			}
			finally
			{
				if (conn != null) conn.Dispose();
			}
			return count;
		}

		#endregion

		#region 编码规则


		/// <summary>
		/// Oracle template: {0} is the row count, {1} the yyyyMMdd date, {2} the org id text, and
		/// CodeType is a bound parameter. It picks serial rows with STATUS 0 whose rule is enabled
		/// for the same code type and org, and which either ignore the date or match it, ordered by
		/// num. The four templates return ID, serial, TAKE_RETAIN_MIN and ROW_VERSION in that
		/// order, and the reader below reads them by index 0 to 3.
		/// </summary>
		private const string RuleCode_ORACLE_SQL = "select * from (select a.ID,a.serial,b.TAKE_RETAIN_MIN,a.ROW_VERSION from  t_pf_code_rule_serial a\r\ninner join T_PF_CODE_RULE b on a.code_type = b.code_type and a.org_id = b.org_id\r\nand b.ENABLE_STATUS = 0\r\n where a.CODE_TYPE = :CodeType and (b.IS_IGNORE_DATE = 1 or(b.IS_IGNORE_DATE = 0 and a.DATE_VALUE = '{1}'))\r\n and a.Org_Id = '{2}' and\r\n a.STATUS = 0\r\n   order by a.num ) where rownum <= '{0}'";
		/// <summary>
		/// MySQL form of the same query; it caps the rows with limit {0}.
		/// </summary>
		private const string RuleCode_MYSQL_SQL = "select a.ID,a.serial,b.TAKE_RETAIN_MIN,a.ROW_VERSION from  t_pf_code_rule_serial a\r\ninner join T_PF_CODE_RULE b on a.code_type = b.code_type and a.org_id = b.org_id\r\nand b.ENABLE_STATUS = 0\r\n where a.CODE_TYPE = @CodeType  and (b.IS_IGNORE_DATE = 1 or(b.IS_IGNORE_DATE = 0 and a.DATE_VALUE = '{1}'))\r\n and a.Org_Id = '{2}' and\r\n a.STATUS = 0\r\n   order by a.num limit {0}";
		/// <summary>
		/// SQL Server form; it caps the rows with top {0}.
		/// </summary>
		private const string RuleCode_SQL_SERVER_SQL = "select top {0} a.ID,a.serial,b.TAKE_RETAIN_MIN,a.ROW_VERSION from  t_pf_code_rule_serial a\r\ninner join T_PF_CODE_RULE b on a.code_type = b.code_type and a.org_id = b.org_id\r\nand b.ENABLE_STATUS = 0\r\n where a.CODE_TYPE = @CodeType  and (b.IS_IGNORE_DATE = 1 or(b.IS_IGNORE_DATE = 0 and a.DATE_VALUE = '{1}'))\r\n and a.Org_Id = '{2}' and\r\n a.STATUS = 0\r\n   order by a.num ";
		/// <summary>
		/// PostgreSQL form, with quoted upper-case identifiers, a boolean IS_IGNORE_DATE and STATUS
		/// compared as the text '0'.
		/// </summary>
		private const string RuleCode_POSTGRESQL_SQL = "select  a.\"ID\",a.\"SERIAL\",b.\"TAKE_RETAIN_MIN\",a.\"ROW_VERSION\"\r\nfrom  \"T_PF_CODE_RULE_SERIAL\" a\r\ninner join \"T_PF_CODE_RULE\" b on a.\"CODE_TYPE\"=b.\"CODE_TYPE\" and a.\"ORG_ID\"=b.\"ORG_ID\"\r\nand b.\"ENABLE_STATUS\"=0\r\n where a.\"CODE_TYPE\"=@CodeType  and (b.\"IS_IGNORE_DATE\" =true or (b.\"IS_IGNORE_DATE\"=false and a.\"DATE_VALUE\"='{1}'))\r\n and a.\"ORG_ID\"='{2}' and \r\n a.\"STATUS\"='0'\r\n   order by a.\"NUM\" Limit {0};";






		/// <summary>
		///  获取规则码
		/// </summary>
		/// <returns></returns>
		public string GetRuleCodes(CodeRuleParam param)
		{
			//1,检查是否可以获取规则码
			if (param == null || param.Count == 0) return null;
			// The database type of the unit of work picks the query template and the text form of
			// the org id.
			var dataBaseType = UnitOfWork.GetDataBaseType();
			var orgIds = string.Empty;
			var queryRules = string.Empty;
			var queryDate = string.Empty;
			// The template and the org id text are chosen only when OrgId has a value.
			if (param.OrgId.HasValue)
			{
				switch (dataBaseType)
				{
					case DataBaseType.Oracle:
						// Hex of Guid.ToByteArray with dashes removed. ToByteArray stores the
						// first three groups little-endian, so this text differs from
						// Guid.ToString.
						orgIds = BitConverter.ToString(param.OrgId.Value.ToByteArray()).Replace("-", "");
						queryRules = RuleCode_ORACLE_SQL;
						break;
					case DataBaseType.MySQL:
						queryRules = RuleCode_MYSQL_SQL;
						// MySQL and PostgreSQL match the org id as lower-case Guid text, while the
						// default branch below uses upper case.
						orgIds = param.OrgId.Value.ToString().ToLower();
						break;
					case DataBaseType.Postgresql:
						queryRules = RuleCode_POSTGRESQL_SQL;
						orgIds = param.OrgId.Value.ToString().ToLower();
						break;
					default:
						queryRules = RuleCode_SQL_SERVER_SQL;
						orgIds = param.OrgId.Value.ToString().ToUpper();
						break;
				}
			}



			// One connection serves both the read and the update; only the finally block at the
			// end of this method disposes it.
			var conn = GetDbConnection(dataBaseType, UnitOfWork.ConnectionString);

			try
			{
				// The date is formatted yyyyMMdd to compare with DATE_VALUE; {0}, {1} and {2} in
				// the template are then filled with the count, this date and the org id.
				string time = param.Time.ToString("yyyyMMdd");
				var sqlString = string.Format(queryRules, param.Count, time, orgIds);

				DbParameter codeTypeParam;
				// A throwaway command creates a parameter of the connection's provider. The
				// command is disposed, but the parameter is kept and later added to the real
				// command in GetDbCommand.
				using (var paramCmd = conn.CreateCommand())
				{
					codeTypeParam = paramCmd.CreateParameter();
				}
				// The name has no prefix; the templates refer to it as :CodeType for Oracle and
				// @CodeType for the others.
				codeTypeParam.ParameterName = "CodeType";
				codeTypeParam.Value = param.CodeType;

				List<RuleCodeInfo> list = new List<RuleCodeInfo>();
				// close is false so the connection stays open for the update step that follows.
				ExecuteReaderByConn(dataBaseType, conn, CommandType.Text, sqlString, new DbParameter[] { codeTypeParam }, reader =>
				{
					while (reader.Read())
					{
						var info = new RuleCodeInfo();
						var idObj = reader.GetValue(0);
						if (idObj != null && idObj != DBNull.Value)
						{
							// Binary ids are turned into dashless hex, the same form used for the
							// Oracle org id; other ids are converted to strings.
							if (idObj is byte[])
							{
								var bs = idObj as byte[];
								info.ID = BitConverter.ToString(bs).Replace("-", "");
							}
							else
							{
								info.ID = Convert.ToString(idObj);
							}
						}

						info.Serial = LibUtils.ToString(reader.GetValue(1));
						info.TakeRetainMin = reader.GetValue(2).ToInt();
						info.RowVersion = reader.GetValue(3).ToInt();
						list.Add(info);
					}

				}, false);

				// If fewer free serials exist than were asked for, this throws before anything is
				// updated.
				if (list.Count < param.Count) throw new Exception("流水码[" + param.CodeType + "]不足，请联系系统管理员");

				// When IsUpdate is false the serials are returned without being marked as taken.
				if (param.IsUpdate)
				{
					var updateSqls = new List<string>();
					List<RuleCodeInfo> updateInfos = new List<RuleCodeInfo>();


					if (dataBaseType == DataBaseType.Postgresql)
					{

						// Builds one ('id',version) tuple per row and then drops the trailing
						// comma. Two rows give " ('a',3), ('b',5)".
						var idxsb = new StringBuilder();
						foreach (var info in list)
						{
							idxsb.Append(string.Format(" ('{0}',{1}),", info.ID, info.RowVersion));
						}
						idxsb.Length--;

						// The temp table holds the ids and versions as they were read. The update
						// matches on both, so a row whose ROW_VERSION changed since the read is
						// left alone.
						updateSqls.Add("create  temp  table \"T_PF_CODE_RULE_SERIAL_TEMP\" (\"ID\" uuid,\"ROW_VERSION\" integer) ;");
						updateSqls.Add(string.Format("insert into \"T_PF_CODE_RULE_SERIAL_TEMP\" values {0}; ", idxsb.ToString()));
						var first = list.FirstOrDefault();
						DateTime timeNow = DateTime.Now;
						// Release time is now plus the first row's TakeRetainMin, or 20 minutes
						// when that is 0. For example, TakeRetainMin 0 at 10:00 gives 10:20.
						DateTime timeOut = DateTime.Now.AddMinutes(first.TakeRetainMin == 0 ? 20 : first.TakeRetainMin);
						// In this branch dataBaseType is PostgreSQL, so the time strings take the
						// quoted 'yyyy-MM-dd HH:mm:ss' form.
						var timeString = dataBaseType == DataBaseType.Oracle ? "to_date('" + timeNow.ToString("yyyy/MM/dd HH:mm:ss") + "','yyyy-mm-dd hh24-mi-ss')" : "'" + timeNow.ToString("yyyy-MM-dd HH:mm:ss") + "'";
						var timeOutString = dataBaseType == DataBaseType.Oracle ? "to_date('" + timeOut.ToString("yyyy/MM/dd HH:mm:ss") + "','yyyy-mm-dd hh24-mi-ss')" : "'" + timeOut.ToString("yyyy-MM-dd HH:mm:ss") + "'";
						// {4} is the double quote for PostgreSQL. The statement sets STATUS to 1,
						// TAKE_TIME and RELEASE_TIME, and bumps ROW_VERSION, only on rows still at
						// STATUS '0'.
						updateSqls.Add(string.Format("Update {4}T_PF_CODE_RULE_SERIAL{4} set {4}STATUS{4}='{0}',{4}TAKE_TIME{4}={1},\r\n{4}ROW_VERSION{4}={4}ROW_VERSION{4}+1,\r\n\t\t\t\t\t\t{4}RELEASE_TIME{4}={2}  where  exists (select 1 from \"T_PF_CODE_RULE_SERIAL_TEMP\" a where a.\"ID\"= \"T_PF_CODE_RULE_SERIAL\".\"ID\" \r\n and a.\"ROW_VERSION\"=\"T_PF_CODE_RULE_SERIAL\".\"ROW_VERSION\")   and  {4}STATUS{4}='0';", 1, timeString, timeOutString, string.Empty, dataBaseType == DataBaseType.Postgresql ? "\"" : string.Empty));
					}
					else if (dataBaseType == DataBaseType.Oracle)
					{
						// Oracle loads the ids and versions with a single INSERT ALL holding one
						// INTO clause per row. No create statement is issued, so
						// T_PF_CODE_RULE_SERIAL_TEMP must already exist.
						var idxsb = new StringBuilder();
						foreach (var info in list)
						{
							idxsb.Append(string.Format(" into T_PF_CODE_RULE_SERIAL_TEMP(ID,ROW_VERSION) values     ('{0}',{1})", info.ID, info.RowVersion));
						}
						updateSqls.Add(string.Format(@"insert  /*+  nologging */ all {0}  SELECT   1 FROM DUAL; ", idxsb.ToString()));
						var first = list.FirstOrDefault();
						DateTime timeNow = DateTime.Now;
						DateTime timeOut = DateTime.Now.AddMinutes(first.TakeRetainMin == 0 ? 20 : first.TakeRetainMin);
						var timeString = dataBaseType == DataBaseType.Oracle ? "to_date('" + timeNow.ToString("yyyy/MM/dd HH:mm:ss") + "','yyyy-mm-dd hh24-mi-ss')" : "'" + timeNow.ToString("yyyy-MM-dd HH:mm:ss") + "'";
						var timeOutString = dataBaseType == DataBaseType.Oracle ? "to_date('" + timeOut.ToString("yyyy/MM/dd HH:mm:ss") + "','yyyy-mm-dd hh24-mi-ss')" : "'" + timeOut.ToString("yyyy-MM-dd HH:mm:ss") + "'";

						// Same version-matched update as the PostgreSQL branch, with Oracle
						// to_date values for the times.
						updateSqls.Add(string.Format(@"Update T_PF_CODE_RULE_SERIAL set STATUS={0},TAKE_TIME={1},RELEASE_TIME={2},ROW_VERSION=ROW_VERSION+1  where exists (select 1 from T_PF_CODE_RULE_SERIAL_TEMP a where a.Id= T_PF_CODE_RULE_SERIAL.Id and a.ROW_VERSION=T_PF_CODE_RULE_SERIAL.ROW_VERSION)  and  STATUS='0';", 1, timeString, timeOutString));

					}
					else
					{

						// Other databases get one UPDATE ... IN statement per batch of up to 100
						// ids. Example: 250 rows give batches of 100, 100 and 50.
						foreach (var info in list)
						{
							updateInfos.Add(info);
							if (updateInfos.Count >= 100)
							{
								DoGetUpdateCodeRuleSql(dataBaseType, updateInfos, updateSqls);
								updateInfos.Clear();
							}
						}

						// Flushes the last partial batch; an empty batch adds nothing.
						DoGetUpdateCodeRuleSql(dataBaseType, updateInfos, updateSqls);
					}

					var sb = new StringBuilder();
					// For databases other than PostgreSQL the statements are wrapped in begin ...
					// end; so they run as one command; PostgreSQL receives them as plain
					// semicolon-separated statements.
					if (dataBaseType != DataBaseType.Postgresql) sb.AppendLine("begin");
					foreach (var item in updateSqls)
					{
						sb.AppendLine(item);
					}

					if (dataBaseType != DataBaseType.Postgresql) sb.AppendLine("end;");
					// No parameters are bound and close is false; the finally block below disposes
					// the connection.
					var affected = ExecuteNonQueryByConn(dataBaseType, conn, CommandType.Text, sb.ToString(), null, false);
					// On PostgreSQL the count holds the temp-table rows and the updated rows. Fewer
					// updated rows mean another caller took some of these serials first.
					if (dataBaseType == DataBaseType.Postgresql && affected < list.Count * 2)
						throw new Exception("流水码[" + param.CodeType + "]已被占用，请重新获取");
				}


				// Serials are joined with commas in query order, for example "A001,A002".
				return string.Join(",", list.Select(t => t.Serial).ToList());
			}
			finally
			{
				if (conn != null) conn.Dispose();
			}
		}

		/// <summary>
		/// Adds one UPDATE for the given batch to updateSqls, using the same status, time and
		/// version rules as the other branches. Identifiers are quoted only for PostgreSQL.
		/// </summary>
		private void DoGetUpdateCodeRuleSql(DataBaseType dataBaseType, List<RuleCodeInfo> infos, List<string> updateSqls)
		{
			if (!infos.Any()) return;

			StringBuilder ids = new StringBuilder();
			foreach (var item in infos)
			{
				// Each id is wrapped in single quotes for the IN list.
				ids.Append("'" + item.ID + "'");
				ids.Append(",");
			}
			// Removes the trailing comma; the early return above ensures there is at least one id.
			ids.Length--;
			var first = infos.FirstOrDefault();
			DateTime timeNow = DateTime.Now;
			DateTime timeOut = DateTime.Now.AddMinutes(first.TakeRetainMin == 0 ? 20 : first.TakeRetainMin);
			var timeString = dataBaseType == DataBaseType.Oracle ? "to_date('" + timeNow.ToString("yyyy/MM/dd HH:mm:ss") + "','yyyy-mm-dd hh24-mi-ss')" : "'" + timeNow.ToString("yyyy-MM-dd HH:mm:ss") + "'";
			var timeOutString = dataBaseType == DataBaseType.Oracle ? "to_date('" + timeOut.ToString("yyyy/MM/dd HH:mm:ss") + "','yyyy-mm-dd hh24-mi-ss')" : "'" + timeOut.ToString("yyyy-MM-dd HH:mm:ss") + "'";
			updateSqls.Add(string.Format("Update {4}T_PF_CODE_RULE_SERIAL{4} set {4}STATUS{4}='{0}',{4}TAKE_TIME{4}={1},\r\n{4}ROW_VERSION{4}={4}ROW_VERSION{4}+1,\r\n\t\t\t\t\t\t{4}RELEASE_TIME{4}={2}  where {4}ID{4} in ({3})  and  {4}STATUS{4}='0';", 1, timeString, timeOutString, ids.ToString(), dataBaseType == DataBaseType.Postgresql ? "\"" : string.Empty));

		}



		/// <summary>
		/// Holds one row read by GetRuleCodes; its values are filled by column index 0 to 3.
		/// </summary>
		private class RuleCodeInfo
		{
			/// <summary>
			/// Dashless hex when the database returned bytes, otherwise the value converted to a
			/// string.
			/// </summary>
			public string ID { get; set; }

			public string Serial { get; set; }

			public int TakeRetainMin { get; set; }
			/// <summary>
			/// The version read with the row; the Oracle and PostgreSQL updates match on it.
			/// </summary>
			public int RowVersion { get; set; }

		}
		#endregion




		/// <summary>
		/// The connection of the provider that the database type names: Npgsql, Oracle's managed
		/// driver, MySqlConnector, and SqlClient for SQL Server and any other type.
		/// </summary>
		DbConnection GetDbConnection(DataBaseType dataBaseType, string connString)
		{
			switch (dataBaseType)
			{
				case DataBaseType.Oracle:
					return new Oracle.ManagedDataAccess.Client.OracleConnection(connString);
				case DataBaseType.Postgresql:
					return new Npgsql.NpgsqlConnection(connString);
				case DataBaseType.MySQL:
					return new MySqlConnector.MySqlConnection(connString);
			}
			// SQL Server and every type not listed above use SqlClient.
			return new Microsoft.Data.SqlClient.SqlConnection(connString);
		}

		/// <summary>
		/// The command is made by the connection itself, so it is of the connection's provider.
		/// </summary>
		DbCommand GetDbCommand(DataBaseType dataBaseType, DbConnection conn, string sql, DbParameter[] dbParameters)
		{
			DbCommand command = conn.CreateCommand();
			command.CommandText = sql;

			if (dbParameters != null && dbParameters.Length > 0)
			{
				foreach (var item in dbParameters)
				{
					// Null values are replaced with DBNull.Value, since ADO.NET providers send SQL
					// NULL only for DBNull. This changes the caller's parameter objects.
					if (item.Value == null) item.Value = DBNull.Value;
					command.Parameters.Add(item);
				}

			}


			return command;
		}
	}
}
