namespace Zalmenia.Com.Lib
{
    /// <summary>
    /// What every Bridge call hands back to the front end: Code 0 is success, any other value is
    /// the library's ErrorCode or the refusal of the settings layer.
    /// </summary>
    public class JsonResult
    {
        public object Tag { get; set; }
        public int Code { get; set; }
        public string Message { get; set; } = string.Empty;
        public object Data { get; set; }

        public static JsonResult Success(object data = null, string message = "") => new JsonResult { Data = data, Message = message };

        public static JsonResult Fail(int code, string message) => new JsonResult { Code = code, Message = message };
    }
}
