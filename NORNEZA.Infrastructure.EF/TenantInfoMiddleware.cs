/*
 * On each request, reads the Tenant header into the TenantInfo from request services and sets its
 * connection string before calling the next middleware. GetDbConn resolves a tenant's connection:
 * first from Redis, then from a configured HTTP endpoint, AES-decrypting either result with the
 * ConnDataKey setting. Failing both, it falls back to the default connection string. DesDbConn and
 * EnDbConn apply that same key to decrypt and encrypt connection strings.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System;
using System.Threading.Tasks;


namespace NORNEZA.Infrastructure.EF
{
    public class TenantInfoMiddleware
    {
        private readonly RequestDelegate _next;

        public TenantInfoMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var tenantInfo = context.RequestServices.GetRequiredService<TenantInfo>();
            StringValues tenantName = context.Request.Headers["Tenant"];
            Api.AppContext.CurrentSession.RootOrgId = null;
            // No header, an empty one or the literal text "null" selects the default connection;
            // Name still takes the header's value.
            if (string.IsNullOrEmpty(tenantName) || tenantName == "null")
            {
                tenantInfo.Name = tenantName;
                tenantInfo.Conn = ConfigurationManager.ConnectionStrings["default"];
            }
            else
            {
                // The lookup runs only when the name changes, so a TenantInfo that already holds
                // this tenant keeps its existing Conn.
                if (tenantInfo.Name != tenantName)
                {
                    tenantInfo.Name = tenantName;
                    tenantInfo.Conn = GetDbConn(tenantName);
                }
            }

            await _next(context);
        }
        public static string GetDbConn(string tenantName)
        {
            //读取加密key
            string connDataKey = ConfigurationManager.AppSettings["ConnDataKey"];
            string redisTenantKey = ConfigurationManager.AppSettings["TenantConnKey"];
            string env = ConfigurationManager.AppSettings["Env"];
            if (string.IsNullOrEmpty(connDataKey)) throw new Exception("未配置连接串密钥AppSettings:ConnDataKey");
            if (string.IsNullOrEmpty(redisTenantKey)) redisTenantKey = "solvoria";

           
            // For example, prefix "p", tenant "t1" and Env "dev" give the key "pt1_dev"; an unset
            // Env leaves the key ending in "_".
            var key = redisTenantKey + tenantName + "_" + env;
            if (CsRedisManager.KeyExists(key))
            {
                var tconn = CsRedisManager.StringGet(key); //用户的连接串
                // A stored "null" means the tenant has no connection and returns null without
                // decrypting.
                return tconn == "null" ? null : EncryptHelper.AesDecrypt(tconn, connDataKey);
            }
            else
            {
                //ConnApiUrl
                string connapiurl = ConfigurationManager.AppSettings["ConnApiUrl"];
                //最后连接字符串
                if (!string.IsNullOrEmpty(connapiurl))
                {
                    // Only the tenant name is URL-escaped. The response body is decrypted with
                    // ConnDataKey, just like the Redis value.
                    connapiurl = connapiurl + "?code=" + Uri.EscapeDataString(tenantName) + "&deskey=" + connDataKey + "&tenantKey=" + redisTenantKey;
                    var econn = WebUtils.Get(connapiurl, "", "");
                   return EncryptHelper.AesDecrypt(econn, connDataKey);
                }
                else
                {
                    // With neither a Redis entry nor ConnApiUrl, the tenant shares the default
                    // connection.
                    return ConfigurationManager.ConnectionStrings["default"];
                }
                

            }
        }
        public static string DesDbConn(string conn)
        {
            string connDataKey = ConfigurationManager.AppSettings["ConnDataKey"];
            if (string.IsNullOrEmpty(connDataKey)) throw new Exception("未配置连接串密钥AppSettings:ConnDataKey");
            return EncryptHelper.AesDecrypt(conn, connDataKey);
        }
        public static string EnDbConn(string conn)
        {
            //读取加密key
            string connDataKey = ConfigurationManager.AppSettings["ConnDataKey"];
            if (string.IsNullOrEmpty(connDataKey)) throw new Exception("未配置连接串密钥AppSettings:ConnDataKey");
            // Uses the same ConnDataKey that GetDbConn and DesDbConn decrypt with, and throws
            // likewise when it is not configured.
            return EncryptHelper.AesEncrypt(conn, connDataKey);

        }
    }
}
