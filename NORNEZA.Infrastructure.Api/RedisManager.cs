/*
 * Wraps a Redis connection taken from RedisConfig.Instance, bound to one database number, for hash
 * reads and deletes, key listing and per-organisation option lists. Each hash method prefixes its
 * key with RedisConfig.SysCustomKey and runs through Do, which logs any failure and rethrows it.
 * Stored strings go back into objects through ConvertObj using Json.NET, and ConvertJson is the
 * writing side. The org-list helpers build an "opt_list_" plus org id name and leave the prefixing
 * to the hash methods.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORNEZA.Infrastructure.Api
{
    public class RedisManager
    {
        public ConnectionMultiplexer _conn;
        public int DbNum { get; }

        private JsonSerializerSettings _jsonSetting;
        public RedisManager(int dbNum = 0)
        {
            DbNum = dbNum;
            _conn = RedisConfig.Instance;
            // Ignoring reference loops lets objects with cycles serialise by dropping the repeated
            // reference instead of throwing.
            _jsonSetting = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };
        }

        #region Other

        public bool HashExists(string key, string dataKey)
        {
            // An empty key or field returns false without contacting Redis.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(dataKey)) return false;
            key = AddSysCustomKey(key);
            return Do(db => db.HashExists(key, dataKey));
        }

        public bool HashDelete(string key, string dataKey)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(dataKey)) return false;
            key = AddSysCustomKey(key);
            return Do(db => db.HashDelete(key, dataKey));
        }

        public T HashGet<T>(string key, string dataKey)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(dataKey)) return default(T);
            key = AddSysCustomKey(key);
            return Do(db =>
            {
                // A missing field casts to a null string, so it returns default(T), as does a
                // stored empty string.
                var value = (string)db.HashGet(key, dataKey);
                if (!string.IsNullOrEmpty(value))
                    return ConvertObj<T>(value);
                return default(T);
            });
        }

        public HashEntry[] HashValueAll(string key)
        {
            // There is no null check here, so a null key reads the hash named by the prefix alone.
            key = AddSysCustomKey(key);
            return Do(db =>
            {

                return db.HashGetAll(key);
            });
        }


        public List<string> GetAllCacheKeys()
        {
            try
            {
                var allKeys = new List<string>();
                // Keys come back raw, still carrying the prefix; Distinct drops duplicates
                // reported by several endpoints, and any failure returns null rather than
                // rethrowing.
                var endpoints = _conn.GetEndPoints(true);
                foreach (var endPoint in endpoints)
                {
                    var server = _conn.GetServer(endPoint);
                    allKeys.AddRange(server.Keys(DbNum).Select(x => x.ToString()));
                }
                return allKeys.Distinct().ToList();
            }
            catch
            {
                return null;
            }
        }

        public List<HashEntry> GetListKeys(Guid orgid)
        {
            // The name is passed unprefixed because HashValueAll adds SysCustomKey, giving prefix
            // + "opt_list_" + the org id in its default hyphenated form.
            return HashValueAll("opt_list_" + orgid.ToString()).ToList();
        }

        public bool DeleteListKeys(Guid orgid, string name)
        {
            // A field that is already absent counts as a successful delete.
            if (HashExists("opt_list_" + orgid.ToString(), name))
                return HashDelete("opt_list_" + orgid.ToString(), name);
            return true;
        }

        public bool ExistsListKeys(Guid orgid, string name)
        {
            return HashExists("opt_list_" + orgid.ToString(), name);
        }
        public string GetListKey(Guid orgid, string name)
        {
            return HashGet<string>("opt_list_" + orgid.ToString(), name);
        }

        /// <summary>
        /// 事务
        /// </summary>
        /// <returns></returns>
        public ITransaction CreateTransaction()
        {
            // Commands on the transaction are queued and only sent when it is executed.
            return GetDatabase().CreateTransaction();
        }
        #endregion


        #region Operate

        /// <summary>
        /// 获取数据库
        /// </summary>
        /// <returns></returns>
        public IDatabase GetDatabase()
        {
            return _conn.GetDatabase(DbNum);
        }

        public IServer GetServer(string hostAndPort)
        {
            return _conn.GetServer(hostAndPort);
        }

        /// <summary>
        /// A null prefix leaves the key unchanged, since concatenation treats null as empty.
        /// </summary>
        private string AddSysCustomKey(string oldKey)
        {
            var prefixKey = RedisConfig.SysCustomKey;
            return prefixKey + oldKey;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="func"></param>
        /// <returns></returns>
        private T Do<T>(Func<IDatabase, T> func)
        {
            try
            {
                var database = _conn.GetDatabase(DbNum);
                return func(database);
            }
            catch (Exception ex)
            {
                // The failure is passed on, so it is not taken for an empty or false result.
                Console.WriteLine("reids.do:" + ex.Message);
                // Rethrowing with a bare throw keeps the original stack trace.
                throw;
            }
        }
        #endregion


        #region 辅助方法

        public string ConvertJson<T>(T value)
        {
            // Strings are stored as-is, not JSON-quoted, so ConvertObj must handle them
            // differently.
            return value is string ? value.ToString() : JsonConvert.SerializeObject(value, _jsonSetting);
        }

        private T ConvertObj<T>(RedisValue value)
        {
            if (typeof(T).Name.Equals(typeof(string).Name))
            {
                // The raw text is quoted and parsed back so it returns unchanged, e.g. stored abc
                // becomes "abc" and then abc.
                return JsonConvert.DeserializeObject<T>(JsonConvert.ToString((string)value));
            }
            else
            {
                var s = (string)value;
                var t = JsonConvert.DeserializeObject<T>(s);
                // A null result, such as from stored text "null", is only logged and still
                // returned.
                if (t == null)
                {
                    Console.WriteLine(string.Format("reids.ConvertObj.t:{0}", (object)null));
                }
                return t;
            }
        }

        private List<T> ConvertList<T>(RedisValue[] values)
        {
            List<T> result = new List<T>();
            foreach (var item in values)
            {
                // Null results stay in the list, so its count always equals the input count.
                var model = ConvertObj<T>(item);
                result.Add(model);
            }
            return result;
        }

        private RedisKey[] ConvertRedisKeys(List<string> redisKeys)
        {
            return redisKeys.Select(redisKey => (RedisKey)redisKey).ToArray();
        }
        #endregion
    }
}
