/*
 * Sends an ApiBody as an HTTP request and turns the reply into text, a typed value, a success flag
 * or bytes. Send builds the URL, method, headers and JSON body and blocks on one shared
 * HttpClient. The string GetApiData turns a non-success status or HttpRequestException into null
 * plus msg. Read sits on top of it: it parses the JSON and unwraps a framework result. The typed
 * and bool overloads build on Read.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 按 ApiBody 发送HTTP请求。返回内容按本框架的 JsonActionResult / PagedActionResult
    /// （IsSuccessful, Data, TotalCount, ErrorMessage）读取；不是这种结果的内容整体作为返回值。
    /// </summary>
    public static class ApiHelper
    {
        /// <summary>
        /// Per-call settings go on each HttpRequestMessage rather than on this client, so
        /// concurrent calls don't affect each other.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// 返回原始文本；请求失败时返回 null，msg 为错误信息
        /// </summary>
        public static string GetApiData(ApiBody body, ref string msg)
        {
            try
            {
                using (var response = Send(body))
                {
                    // The body is read before the status check so that a failure message can carry
                    // the server's text, for example "404 Not Found".
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        msg = $"{(int)response.StatusCode} {text}";
                        return null;
                    }
                    return text;
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is turned into msg; timeouts (TaskCanceledException)
                // and other exceptions reach the caller.
                msg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 返回结果的数据；IsSuccessful 为 false 时返回 default
        /// </summary>
        public static T GetApiData<T>(ApiBody body, ref int totalCount)
        {
            string msg = null;
            var data = Read(body, ref totalCount, ref msg);
            // Null stands for a failed request or an unsuccessful result. A JSON null, an empty
            // body or a missing Data also give default(T).
            if (data == null || data.Type == JTokenType.Null)
                return default(T);
            // Here Data holds JSON as a string, so it is parsed a second time into T.
            if (body.ResolvingResult && data.Type == JTokenType.String)
                return JsonConvert.DeserializeObject<T>(data.Value<string>());
            return data.ToObject<T>();
        }

        /// <summary>
        /// 返回是否成功，msg 为失败信息
        /// </summary>
        public static bool GetApiData(ApiBody body, ref int totalCount, ref string msg)
        {
            msg = null;
            Read(body, ref totalCount, ref msg);
            // Success is judged only by msg staying null. An unsuccessful result without
            // ErrorMessage still sets msg to "", so it returns false.
            return msg == null;
        }

        public static bool GetApiData(ApiBody body, ref int totalCount)
        {
            string msg = null;
            return GetApiData(body, ref totalCount, ref msg);
        }

        /// <summary>
        /// 返回原始字节；请求失败时返回 null
        /// </summary>
        public static byte[] ApiPicture(ApiBody body)
        {
            // Unlike GetApiData, this doesn't catch HttpRequestException.
            using (var response = Send(body))
            {
                if (!response.IsSuccessStatusCode)
                    return null;
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Sends the request and reads the reply: the Data of a framework result, or the whole
        /// body. A failed request or an unsuccessful result sets msg and gives null.
        /// </summary>
        private static JToken Read(ApiBody body, ref int totalCount, ref string msg)
        {
            var text = GetApiData(body, ref msg);
            if (text == null)
                return null;
            // A blank body becomes a JSON null, so callers get default instead of a parse error.
            if (string.IsNullOrWhiteSpace(text))
                return JValue.CreateNull();
            // Non-JSON text makes JToken.Parse throw a JsonReaderException, which isn't caught
            // here.
            var token = JToken.Parse(text);
            var result = token as JObject;
            // Only an object with an IsSuccessful property, in any casing, is unwrapped; arrays,
            // plain values and other objects are returned whole.
            if (result == null || result.Property("IsSuccessful", StringComparison.OrdinalIgnoreCase) == null)
                return token;
            // totalCount is written before the success check, and a missing or null TotalCount
            // gives 0.
            totalCount = result.GetValue("TotalCount", StringComparison.OrdinalIgnoreCase)?.Value<int?>() ?? 0;
            if (!result.GetValue("IsSuccessful", StringComparison.OrdinalIgnoreCase).Value<bool>())
            {
                msg = result.GetValue("ErrorMessage", StringComparison.OrdinalIgnoreCase)?.Value<string>() ?? string.Empty;
                return null;
            }
            return result.GetValue("Data", StringComparison.OrdinalIgnoreCase);
        }

        private static HttpResponseMessage Send(ApiBody body)
        {
            var url = body.ApiUrl;
            if (body.Params != null && body.Params.Count > 0)
            {
                // For example, Params {a: 1, b: "x y"} becomes "a=1&b=x%20y".
                var query = string.Join("&", body.Params.Select(t => Uri.EscapeDataString(t.Key) + "=" + Uri.EscapeDataString(LibUtils.ToString(t.Value))));
                // If the URL already has a query, the pairs are appended with "&" instead of "?".
                url += (url.Contains("?") ? "&" : "?") + query;
            }
            // Any SendType other than Post, Put or Delete sends GET.
            var method = body.SendType == SendType.Post ? HttpMethod.Post
                : body.SendType == SendType.Put ? HttpMethod.Put
                : body.SendType == SendType.Delete ? HttpMethod.Delete
                : HttpMethod.Get;
            using (var request = new HttpRequestMessage(method, url))
            {
                if (!string.IsNullOrEmpty(body.Token))
                    request.Headers.TryAddWithoutValidation("Token", body.Token);
                if (body.HeadParams != null)
                {
                    // TryAddWithoutValidation returns false, and the header is dropped, when the
                    // name belongs to content headers, for example Content-Type.
                    foreach (var head in body.HeadParams)
                        request.Headers.TryAddWithoutValidation(head.Key, head.Value);
                }
                // The JSON body is attached whenever SendObj is set, whatever the method.
                if (body.SendObj != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body.SendObj), Encoding.UTF8, "application/json");
                // Blocks the calling thread until the response headers arrive; the caller owns and
                // disposes the response.
                return Client.SendAsync(request).GetAwaiter().GetResult();
            }
        }
    }
}
