/*
 * Gives the current request's connection; Program falls back to the "default" connection string
 * when it returns null or empty.
 */
namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 取得当前请求使用的数据库连接
    /// </summary>
    public interface IConnectionResolver
    {
        string GetConnection();
    }
}
