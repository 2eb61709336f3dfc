/*
 * Wraps calls to a remote HTTP API. Each method fills an ApiBody with the send type, URL, token,
 * payload and result-unwrapping flag, adds a Tenant header only when a tenant is given, and passes
 * it to ApiHelper. Readers deserialize into T, lists or paged lists; writers return a success bool
 * and, in the fuller overloads, a message through a ref string; GetPicture returns raw bytes. The
 * convenience overloads discard the count or message and forward to the fuller ones.
 */
using System.Collections.Generic;

using NORNEZA.Infrastructure.Utility;

namespace NORNEZA.Infrastructure.Core
{
    public class WebUtils
    {
        /// <summary>
        /// 获取单个对象
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="url">服务地址</param>
        /// <param name="id">ID</param>
        /// <param name="token">用户凭证</param>
        public static T Get<T>(string url, string id, string token,string tenant="")
        {
            // Looks up by ID through a filter body rather than the query string: one rule, ID
            // equal to id, is posted with result unwrapping turned off.
            var filter = new BaseFilter();
            filter.FilterGroup.Rules.Add(new FilterRule("ID", id));
            return Get<T>(url, filter, token, SendType.Post,tenant, false);
        }
        /// <summary>
        /// Key and value are pasted into the URL without encoding, e.g. ("api/user", "code", "A1")
        /// becomes "api/user?code=A1". Values containing &amp; or spaces therefore have to arrive
        /// already encoded.
        /// </summary>
        public static T Get<T>(string url, string key, string value, string token = "",string tenant="")
        {
            return Get<T>($"{url}?{key}={value}",token,tenant);
        }

        /// <summary>
        /// Builds the URL the same way as the typed overload, but returns the raw response text
        /// instead of a deserialized object.
        /// </summary>
        public static string Get(string url, string key, string value, string token = "",string tenant="")
        {
            return Get($"{url}?{key}={value}", token,tenant);
        }

        public static string Get(string url, string token, string tenant="")
        {
            // A plain GET with no body. Any message ApiHelper reports through msg is dropped, so
            // callers see only the returned string.
            ApiBody postData = new ApiBody();
            postData.SendType = SendType.Get;
            postData.ApiUrl = url;
            postData.SendObj = null;
            postData.Token = token;
            postData.ResolvingResult = false;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            var msg = "";
            return ApiHelper.GetApiData(postData,ref msg);
        }

        public static T Get<T>(string url, string token, string tenant="")
        {
            // Typed GET with no body; the total count ApiHelper reports is thrown away.
            ApiBody postData = new ApiBody();
            postData.SendType = SendType.Get;
            postData.ApiUrl = url;
            postData.SendObj = null;
            postData.Token = token;
            postData.ResolvingResult = false;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            var totalCount = 0;
            return ApiHelper.GetApiData<T>(postData, ref totalCount);
        }

        public static T Get<T>(string url, BaseFilter filter, string token,SendType type=SendType.Post,string tenant="",bool isResolvingResult=false)
        {
            // Core filtered read: the filter is the request body, POST is the default method, and
            // isResolvingResult is passed through to ApiHelper unchanged.
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            postData.SendObj = filter;
            postData.Token = token;
            postData.ResolvingResult = isResolvingResult;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            var totalCount = 0;
            return ApiHelper.GetApiData<T>(postData, ref totalCount);
        }

        /// <summary>
        /// 非列表数据保存
        /// </summary>
        public static bool Save<T>(string url, T t, string token,string tenant="")
        {
            // Convenience overload that discards the message ApiHelper writes back.
            string msg = string.Empty;
            return Save<T>(url, t, token, ref msg,tenant);
        }

        /// <summary>
        /// 非列表数据保存
        /// </summary>
        public static bool Save<T>(string url, T t, string token, ref string msg,string tenant="")
        {
            // Posts t as the body and leaves ResolvingResult at ApiBody's own default. The bool
            // comes from ApiHelper, and msg carries whatever message it writes back.
            ApiBody postData = new ApiBody();
            postData.SendType = SendType.Post;
            postData.ApiUrl = url;
            postData.SendObj = t;
            postData.Token = token;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            var totalCount = 0;
            return ApiHelper.GetApiData(postData, ref totalCount, ref msg);
        }

        /// <summary>
        /// 删除列表数据
        /// </summary>
        public static bool Do(string url, BaseFilter filter, string token, SendType type=SendType.Post,string tenant="")
        {
            // Discards the message and forwards to the full overload with the same send type and
            // tenant.
            string msg = string.Empty;
            return Do(url, filter, token,ref msg, type,  tenant);
        }

        /// <summary>
        /// 提交完成动作
        /// </summary>
        public static bool Do(string url, BaseFilter filter, string token,ref string msg, SendType type = SendType.Post,string tenant = "")
        {
            // Sends the filter as the body using the chosen method; success and message come back
            // from ApiHelper as in Save.
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            postData.SendObj = filter;
            postData.Token = token;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            var totalCount = 0;
            return ApiHelper.GetApiData(postData, ref totalCount,ref msg);
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public static bool Delete(string url, string id, string token,string tenant="")
        {
            // Sends a GET with the id as a named entry in Params, not in SendObj.
            ApiBody postData = new ApiBody();
            postData.SendType = SendType.Get;
            postData.ApiUrl = url;
            postData.Token = token;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            IDictionary<string, object> paramDict = new Dictionary<string, object>();
            // The dictionary is attached before it is filled. Because Params holds the same
            // reference, the id added next is still sent.
            postData.Params = paramDict;
            paramDict.Add("id", id);

            var totalCount = 0;
            return ApiHelper.GetApiData(postData, ref totalCount);
        }


		/// <summary>
		/// 删除数据
		/// </summary>
		public static bool BatchDelete<T>(string url, string[] id, string token, string tenant="")
		{
			ApiBody postData = new ApiBody();
            // Ids are comma-joined, e.g. ["a","b","c"] becomes "a,b,c". An empty array gives an
            // empty string, and a null array makes string.Join throw ArgumentNullException.
            var ids = string.Join(",", id);
			postData.SendType = SendType.Get;
			postData.ApiUrl = url;
			postData.Token = token;
			if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
			IDictionary<string, object> paramDict = new Dictionary<string, object>();
			postData.Params = paramDict;
			paramDict.Add("ids", ids);

			var totalCount = 0;
			return ApiHelper.GetApiData(postData, ref totalCount);
		}
		/// <summary>
		/// 获取列表
		/// </summary>
		public static List<T> List<T>(string url, BaseFilter filter, string token , SendType type = SendType.Post, string tenant = "")
		{
            var totalCount = 0;
            // Forwards with a local count that is discarded after the call.
            return List<T>(url,filter,ref totalCount,token,type, tenant);
		}
        /// <summary>
        /// 获取列表
        /// </summary>
        public static List<T> List<T>(string url, BaseFilter filter,ref int totalCount, string token, SendType type = SendType.Post,string tenant="")
        {
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            postData.SendObj = filter;
            postData.Token = token;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            // totalCount is passed by ref so ApiHelper can report a total back to the caller,
            // separate from the returned list.
            return ApiHelper.GetApiData<List<T>>(postData, ref totalCount);
        }

        /// <summary>
        /// 获取分页列表
        /// </summary>
        public static PagedList<T> PageList<T>(string url, BasePageFilter filter,   string token, SendType type = SendType.Post, string tenant = "")
        {
            // Uses PageIndex when it is positive; otherwise it derives the page from the offset.
            // For example, Start 40 and Limit 20 give 40/20+1 = 3, and integer division makes
            // Start 45 also give 3. When PageIndex is not positive and Limit is 0, this division
            // throws.
            int pageIndex = filter.PageIndex > 0 ? filter.PageIndex : (filter.Start / filter.Limit) + 1;
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            postData.SendObj = filter;
            postData.Token = token;
            if (!string.IsNullOrEmpty(tenant)) postData.HeadParams.Add("Tenant", tenant);
            var totalCount = 0;
            var list = ApiHelper.GetApiData<List<T>>(postData, ref totalCount);
            PagedList<T> result = null;
            // A null list yields a null result rather than an empty page. Otherwise the page is
            // built from the list, the computed index, the filter's Limit and the reported total.
            if (list != null) result = new PagedList<T>(list, pageIndex, filter.Limit, totalCount);
            return result;
        }

        /// <summary>
        /// 执行指定方法（参数只有 postData里的sendObj）
        /// </summary>
        /// <param name="url">接口地址</param>
        /// <param name="sendObj">发送对象</param>
        /// <param name="token">令牌</param>
        /// <param name="type">get,post请求</param>
        /// <param name="headParams">head参数</param>
        /// <param name="isResolvingResult">是否接出Result</param>
        public static T Execute<T>(string url, object sendObj, string token, SendType type = SendType.Post,
                IDictionary<string, string> headParams = null, bool isResolvingResult = false, string tenant = "")
        {
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            postData.SendObj = sendObj;
            postData.Token = token;
            // The caller's dictionary is used as-is, so the Tenant entry below is added to that
            // same object. A Dictionary that already holds a Tenant key throws on Add.
            postData.HeadParams = headParams;
            postData.ResolvingResult = isResolvingResult;
            if (!string.IsNullOrEmpty(tenant))
            {
                // headParams may be null, so a dictionary is created only when a tenant has to be
                // added; with no tenant, HeadParams can stay null.
                if (postData.HeadParams == null) postData.HeadParams = new Dictionary<string, string>();
                postData.HeadParams.Add("Tenant", tenant);
            }
            var totalCount = 0;
            return ApiHelper.GetApiData<T>(postData, ref totalCount);
        }

        /// <summary>
        /// 获取图片 执行指定方法（参数只有 postData里的sendObj）
        /// </summary>
        /// <param name="url">接口地址</param>
        /// <param name="sendObj">发送对象</param>
        /// <param name="token">令牌</param>
        /// <param name="type">get,post请求</param>
        /// <param name="headParams">head参数</param>
        /// <param name="isResolvingResult">是否接出Result</param>
        public static byte[] GetPicture(string url, object sendObj, string token, SendType type = SendType.Post,
                IDictionary<string, string> headParams = null, bool isResolvingResult = false, string tenant = "")
        {
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            postData.SendObj = sendObj;
            postData.Token = token;
            postData.HeadParams = headParams;
            postData.ResolvingResult = isResolvingResult;
            if (!string.IsNullOrEmpty(tenant))
            {
                if (postData.HeadParams == null) postData.HeadParams = new Dictionary<string, string>();
                postData.HeadParams.Add("Tenant", tenant);
            }
            // Builds the same request as Execute but returns ApiHelper's byte result, with no
            // count involved.
            return ApiHelper.ApiPicture(postData);
        }

        /// <summary>
        /// 执行指令方法（参数只有 postData里的sendObj）并且从返回Rusult中接出结果
        /// 等价于 Execute(url, sendObj, token, type, headParams, true, tenant)
        /// </summary>
        /// <param name="url">接口地址</param>
        /// <param name="sendObj">发送对象</param>
        /// <param name="token">令牌</param>
        /// <param name="type">get,post请求</param>
        /// <param name="headParams">head参数</param>
        public static T ExecuteByResolving<T>(string url, object sendObj, string token, SendType type = SendType.Post,
                IDictionary<string, string> headParams = null, string tenant = "")
        {
            // Only forces isResolvingResult to true; everything else, including the Tenant
            // handling, is done by Execute.
            return Execute<T>(url, sendObj, token, type, headParams, true, tenant);
        }

        /// <summary>
        /// 执行指定方法（参数为 postData里的Params）
        /// </summary>
        /// <param name="url">接口地址</param>
        /// <param name="bodyParams">发送对象</param>
        /// <param name="token">令牌</param>
        /// <param name="type">get,post请求</param>
        /// <param name="headParams">head参数</param>
        /// <param name="isResolvingResult">是否解析Result</param>
        public static T Execute<T>(string url, IDictionary<string, object> bodyParams, string token, SendType type = SendType.Post,
                IDictionary<string, string> headParams = null, bool isResolvingResult = false, string tenant = "")
        {
            ApiBody postData = new ApiBody();
            postData.SendType = type;
            postData.ApiUrl = url;
            // Parameters go into Params instead of SendObj, which stays unset; the header rules
            // are the same as in the object overload.
            postData.Params = bodyParams;
            postData.HeadParams = headParams;
            postData.ResolvingResult = isResolvingResult;
            postData.Token = token;
            if (!string.IsNullOrEmpty(tenant))
            {
                if (postData.HeadParams == null) postData.HeadParams = new Dictionary<string, string>();
                postData.HeadParams.Add("Tenant", tenant);
            }
            var totalCount = 0;
            return ApiHelper.GetApiData<T>(postData, ref totalCount);
        }
        /// <summary>
        /// 执行指令方法（参数为 postData里的Params）并且从返回Rusult中接出结果
        /// 等价于 Execute(url, bodyParams, token, type, headParams, true, tenant)
        /// </summary>
        /// <param name="url">接口地址</param>
        /// <param name="bodyParams">发送对象</param>
        /// <param name="token">令牌</param>
        /// <param name="type">get,post请求</param>
        /// <param name="headParams">head参数</param>
        public static T ExecuteByResolving<T>(string url, IDictionary<string, object> bodyParams, string token, SendType type = SendType.Post,
                IDictionary<string, string> headParams = null, string tenant = "")
        {
            // Equivalent to calling this Execute overload with isResolvingResult set to true.
            return Execute<T>(url, bodyParams, token, type, headParams, true, tenant);
        }
    }
}
