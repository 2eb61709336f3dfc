/*
 * Two response envelopes, each with a success flag, data, total count, error text, message type
 * and code. IsSuccessful starts as true, so a failure must be set explicitly. The non-generic form
 * fixes Data as a string.
 */
namespace NORNEZA.Infrastructure.Core
{
    public class JsonActionResult<T>
    {
        /// <summary>
        /// The field starts at true, so a new result reports success until a caller sets it to
        /// false.
        /// </summary>
        private bool _isSuccessful = true;

        public JsonActionResult()
        {
        }

        public bool IsSuccessful { get => _isSuccessful; set => _isSuccessful = value; }
        public T Data { get; set; }
        public int TotalCount { get; set; }
        public string ErrorMessage { get; set; }
        public EFMessageType MessageType { get; set; }
        public string Code { get; set; }

    }

    public class JsonActionResult
    {
        private bool _isSuccessful = true;

        public JsonActionResult()
        {
        }
        public bool IsSuccessful { get => _isSuccessful; set => _isSuccessful = value; }
        public string Data { get; set; }
        public int TotalCount { get; set; }
        public string ErrorMessage { get; set; }
        public EFMessageType MessageType { get; set; }
        public string Code { get; set; }
    }
}
