/*
 * Declares a raw-SQL data access contract that inherits IDependInject and offers two families of
 * members: ones that take no connection, and ones suffixed ByConn that take a DataBaseType plus
 * either a connection string or a DbConnection. Reader methods return nothing and pass results to
 * the caller through an Action<DbDataReader> callback, while SqlQuery returns an untyped
 * IEnumerable for the given element type. Each family's overloads step up from fewer to more
 * arguments, adding CommandType and DbParameter arrays. InitDbConnection builds a DbConnection
 * from a DataBaseType and connection string, which the DbConnection overloads can then take.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using NORNEZA.Infrastructure.Core;

namespace NORNEZA.Infrastructure.Api
{
    public interface IDomainService : IDependInject
    {
        int ExecuteSqlCommand(string sql, params object[] parameters);

        int ExecuteSqlCommand(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters);

        /// <summary>
        /// ReaderColumn arrays sit beside the SQL on reader, query and non-query calls but are
        /// absent from every ByConn member.
        /// </summary>
        void ExecuteReader(string sql, ReaderColumn[] readerColumns, Action<DbDataReader> readerAction);

        void ExecuteReader(string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction);

        void ExecuteReader(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction);

        IEnumerable SqlQuery(Type elementType, string sql, ReaderColumn[] readerColumns, params object[] parameters);

        int ExecuteNonQuery(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters);

        DbConnection InitDbConnection(DataBaseType dataBaseType, string connString);

        object ExecuteScalarByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters);

        /// <summary>
        /// Each DbConnection overload takes a close flag that defaults to true and is set per call.
        /// </summary>
        object ExecuteScalarByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, bool close = true, params DbParameter[] dbParameters);

        /// <summary>
        /// pageIndex and pageLimit select one page of rows for readerAction.
        /// </summary>
        void ExecuteReaderPageByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction, bool close = true);

        void ExecuteReaderByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction, bool close = true);

        void ExecuteNonQueryByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters);

        int ExecuteNonQueryByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, bool close = true);

        void ExecuteReaderByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction);

        void ExecuteReaderPageByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction);

        int GetSqlCountByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters);

        string GetRuleCodes(CodeRuleParam param);
    }
}
