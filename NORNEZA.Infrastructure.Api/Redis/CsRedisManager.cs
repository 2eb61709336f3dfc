/*
 * Wraps one shared CSRedisClient, created once in the static constructor from
 * ConfigurationManager.RedisOption, behind static helpers for lists used as queues, hashes, string
 * values and key checks. Queue helpers push at the head with LPush and take from the tail with
 * RPop, so single items leave in the order they arrived. Queue and most hash helpers log to the
 * redis logger and return false, an empty value or default. DeleteHash and the string and
 * key-delete helpers log and then throw a new Exception that carries the original only as text.
 * KeyExists and the opt_list_ helpers neither log nor catch.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NORNEZA.Infrastructure.Core;
using CSRedis;
using Newtonsoft.Json;

namespace NORNEZA.Infrastructure.Api.Redis
{
    public class CsRedisManager
    {
        private static CSRedisClient redisClient = null;
        private static JsonSerializerSettings _jsonSetting = new JsonSerializerSettings()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static CSRedisClient GetClient()
        {
            return redisClient;
        }

        /// <summary>
        /// Runs on first use of the type, so ConfigurationManager.Register must already have run;
        /// an exception here becomes a TypeInitializationException, and every later use of the type
        /// fails the same way.
        /// </summary>
        static CsRedisManager()
        {
            var redisConfig = ConfigurationManager.RedisOption;
            if (redisConfig == null)
            {
                throw new Exception("未加载redis.json文件");
            }

            //创建redis对象
            redisClient = new CSRedisClient(redisConfig.RedisConnectionString);
        }

        /// <summary>
        /// Strings are stored as they are and everything else as JSON with reference loops skipped.
        /// For example, "abc" is stored as abc, not wrapped in quotes. A null value fails the
        /// string test and becomes the text null.
        /// </summary>
        public static string ConvertJson<T>(T value)
        {
            return value is string ? value.ToString() : JsonConvert.SerializeObject(value, _jsonSetting);
        }

        /// <summary>
        /// Pushes the same value onto two lists, TradeManageMessage and TradeManageMessage:MQ, in
        /// two separate commands; if the second push fails, the first stays and the method still
        /// returns false.
        /// </summary>
        public static bool EnQeenTradeManageMessage(string value)
        {
            try
            {
                // The value is logged before either push, so it appears in the log even when both
                // pushes fail.
                LoggerManager.GetLogger("redis").Info($"devuser--EnQeenTradeManageMessage:{value}");
                GetClient().LPush("TradeManageMessage", value);

                GetClient().LPush("TradeManageMessage:MQ", value);
                return true;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("EnQeenTradeManageMessage:key=TradeManageMessage:MQ,value={0}，错误信息:{1}", value, ex));

                return false;
            }
        }

        /// <summary>
        /// Same two pushes as the string overload, but through the typed LPush and without the info
        /// log.
        /// </summary>
        public static bool EnQeenTradeManageMessage<T>(T value)
        {
            try
            {
                GetClient().LPush<T>("TradeManageMessage", value);
                GetClient().LPush<T>("TradeManageMessage:MQ", value);
                return true;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("EnQeenTradeManageMessage:key=TradeManageMessage:MQ,value={0}，错误信息:{1}", value, ex));

                return false;
            }
        }

        /// <summary>
        /// LPush adds at the head and DeQueen pops from the tail, which makes the list first in,
        /// first out.
        /// </summary>
        public static bool EnQueen(string key, string value)
        {
            try
            {

                GetClient().LPush(key, value);
                return true;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("EnQueen:key={0},value={1}，错误信息:{2}", key, value, ex));

                return false;
            }
        }

        /// <summary>
        /// On a Redis error the failure is only logged, and the caller gets an empty string.
        /// </summary>
        public static string DeQueen(string key)
        {
            string value = "";
            try
            {
                value = GetClient().RPop(key);
                return value;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("DeQueen:key={0}，错误信息:{1}", key, ex));

                return value;
            }
        }

        /// <summary>
        /// Passes a channel and handler pair to Subscribe; the handler receives only the message
        /// body, not the channel name.
        /// </summary>
        public static void Sub(string key, Action<string> action)
        {
            GetClient().Subscribe((key, msg => { action.Invoke(msg.Body); }));
        }

        /// <summary>
        /// Reads then trims in separate commands, both counted from the tail, so items pushed to
        /// the head in between stay in the list for the next call. For example, with len=3 and one
        /// push in between, the three read items are trimmed and the new item at index 0 stays.
        /// </summary>
        public static string[] DeQueenAll(string key)
        {
            string[] values = new string[0];
            try
            {
                //获取实际长度
                long len = GetClient().LLen(key);
               
                if (len == 0) return values;
                // Reads the whole list from head to tail. With pushes of a, b, c in that order the
                // result is c, b, a: newest first, the reverse of the order DeQueen returns items.
                values = GetClient().LRange(key, -len, -1);
                // Keeps indexes 0 to -len-1. With len=3 and no push in between that is 0 to -4, an
                // empty range, so Redis removes the list. If this trim fails, the values already
                // read are still returned and remain in the list.
                GetClient().LTrim(key, 0, -len - 1);


                return values;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("DeQueen:key={0}，错误信息:{1}", key, ex));

                return values;
            }
        }

        public static bool EnQueen<T>(string key, T value)
        {
            try
            {
                // A successful push returns the new list length, at least 1, so false comes back
                // only through the catch.
                long result = GetClient().LPush<T>(key, value);
                if (result > 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("EnQueenObj:key={0},value={1}，错误信息:{2}", key, value, ex));

                return false;
            }
        }


        /// <summary>
        /// Returns default(T), for example null or 0, when the pop throws.
        /// </summary>
        public static T DeQueen<T>(string key)
        {
            T result = default(T);
            try
            {
                result = GetClient().RPop<T>(key);
                return result;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("DeQueen:key={0}，错误信息:{1}", key, ex));

                return result;
            }
        }


        /// <summary>
        /// Errors are logged and reported as false rather than thrown.
        /// </summary>
        public static bool SetHash(string key, string field, string value)
        {
            try
            {
                GetClient().HSet(key, field, value);
                return true;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("SetHash:key={0},value={1}，错误信息:{2}", key, value, ex));

                return false;
            }
        }

        public static string GetHash(string key, string field)
        {
            string value = "";
            try
            {
                value = GetClient().HGet(key, field);
                return value;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("GetHash:key={0}，错误信息:{1}", key, ex));

                return value;
            }
        }

        /// <summary>
        /// On error returns an empty dictionary, which looks the same as a hash that does not
        /// exist.
        /// </summary>
        public static Dictionary<string, string> GetHashAll(string key)
        {
            try
            {
                return GetClient().HGetAll(key);
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("GetHash:key={0}，错误信息:{1}", key, ex));

                return new Dictionary<string, string>();
            }
        }


        /// <summary>
        /// Returns how many fields Redis removed, 0 or 1 for a single field. Unlike the other hash
        /// helpers, it rethrows after logging.
        /// </summary>
        public static long DeleteHash(string key, string field)
        {
            long value = 0;
            try
            {
                value = GetClient().HDel(key, field);
                return value;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error("GetHash:key=" + key, ex);

                throw new Exception(string.Format("redis error:DeleteHash: key ={0}，错误信息:{1}", key, ex));
            }
        }

        /// <summary>
        /// string-异步存储
        /// </summary>
        public static async Task<bool> StringSetAsync<T>(string key, T value, int expiry = -1)
        {
            try
            {
                // Goes through ConvertJson, so a string is stored unchanged and any other value as
                // JSON.
                string json = ConvertJson(value);
                return await GetClient().SetAsync(key, json, expiry);
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error("StringSetAsync:key=" + key, ex);

                throw new Exception(string.Format("redis error:StringSetAsync: key ={0}，错误信息:{1}", key, ex));
            }

        }

        /// <summary>
        /// string-存储
        /// </summary>
        public static bool StringSet<T>(string key, T obj, int expiry = -1)
        {
            try
            {
                string json = ConvertJson(obj);
                return GetClient().Set(key, json, expiry);

            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringSet:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:StringSet: key ={0}，错误信息:{1}", key, ex));
            }
        }

        /// <summary>
        /// string-异步取值
        /// </summary>
        public static async Task<string> StringGetAsync(string key)
        {
            try
            {
                return await GetClient().GetAsync(key);
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringGetAsync:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:StringGetAsync: key ={0}，错误信息:{1}", key, ex));
            }
        }

        public static string StringGet(string key)
        {
            try
            {
                // Returns the raw stored text, which for a value written by StringSet is either
                // the plain string or its JSON.
                return GetClient().Get(key);
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringGet:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:StringGet: key ={0}，错误信息:{1}", key, ex));
            }
        }

        /// <summary>
        /// string-异步取值
        /// </summary>
        public static async Task<T> StringGetAsync<T>(string key)
        {
            try
            {
                return await GetClient().GetAsync<T>(key);
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringGetAsync:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:StringGetAsync: key ={0}，错误信息:{1}", key, ex));
            }
        }

        public static T StringGet<T>(string key)
        {
            try
            {
                return GetClient().Get<T>(key);
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringGet:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:StringGet: key ={0}，错误信息:{1}", key, ex));
            }
        }

        /// <summary>
        /// key-删除
        /// </summary>
        public static bool KeyDelete(string key)
        {
            try
            {
                // Returns true whether or not the key existed, since the count returned by Del is
                // ignored.
                GetClient().Del(key);
                return true;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringGet:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:KeyDelete: key ={0}，错误信息:{1}", key, ex));
            }

        }

        /// <summary>
        /// key-异步删除
        /// </summary>
        public static async Task<bool> KeyDeleteAsync(string key)
        {
            try
            {
                await GetClient().DelAsync(key);
                return true;
            }
            catch (Exception ex)
            {

                LoggerManager.GetLogger("redis").Error(string.Format("StringGet:key={0}，错误信息:{1}", key, ex));

                throw new Exception(string.Format("redis error:KeyDeleteAsync: key ={0}，错误信息:{1}", key, ex));
            }
        }

        /// <summary>
        /// key-是否存在
        /// </summary>
        public static bool KeyExists(string key)
        {
            // Not wrapped in try/catch, so Redis errors reach the caller unlogged and unwrapped.
            return GetClient().Exists(key);
        }

        /// <summary>
        /// key-异步是否存在
        /// </summary>
        public static async Task<bool> KeyExistsAsync(string key)
        {
            return await GetClient().ExistsAsync(key);
        }

        /// <summary>
        /// The hash name is opt_list_ followed by the Guid in its default lowercase hyphenated
        /// form.
        /// </summary>
        public static Dictionary<string, string> GetListKeys(Guid orgid)
        {


            return GetClient().HGetAll("opt_list_" + orgid);



        }

        public static bool DeleteListKeys(Guid orgid, string name)
        {
            CSRedisClient client = GetClient();
            // Checks and deletes in two separate commands. It returns true whether the field
            // existed or not, and Redis errors are not caught.
            if (client.HExists("opt_list_" + orgid, name))
            {
                client.HDel("opt_list_" + orgid, name);
            }

            return true;
        }

        public static bool ExistsListKeys(Guid orgid, string name)
        {
            return GetClient().HExists("opt_list_" + orgid, name);
        }

        public static string GetListKey(Guid orgid, string name)
        {
            return GetClient().HGet("opt_list_" + orgid, name);
        }

    }
}
