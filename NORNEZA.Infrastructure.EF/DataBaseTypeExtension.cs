/*
 * Picks the database type from the DataBaseType app setting; the DbContext it extends is not
 * consulted.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using Microsoft.Extensions.Configuration;
using System;
#nullable enable
namespace NORNEZA.Infrastructure.EF
{
   public static  class DataBaseTypeExtension
    {
        public static DataBaseType DBType(this EfDbContext dbcontext)
        {
            var dbtype = DataBaseType.Oracle;
            IConfiguration configuration = ConfigurationManager.AppSettings;
            // Trimmed and lower-cased before matching, so " SqlServer " selects DataBaseType.SQL;
            // a missing setting or any unlisted value, "oracle" included, ends in the Oracle
            // default.
            var databaseType = configuration["DataBaseType"]?.Trim().ToLower();
            switch (databaseType)
            {
                case "mysql":
                    dbtype = DataBaseType.MySQL;
                    break;
                case "sqlserver":
                    dbtype = DataBaseType.SQL;
                    break;
                case "postgresql":
                    dbtype = DataBaseType.Postgresql;
                    break;
                default:
                    dbtype = DataBaseType.Oracle;
                    break;
            }
           
            return dbtype;


        }
    }
}
