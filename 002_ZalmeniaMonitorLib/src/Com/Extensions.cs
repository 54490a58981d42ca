using Newtonsoft.Json;

namespace Zalmenia.Com.Lib
{
    internal static class Extensions
    {
        internal static string JsonSerialize(this object value) => JsonConvert.SerializeObject(value);

        /// <summary>
        /// A copy of a value type, so the caller's original stays untouched.
        /// </summary>
        internal static T ToCloning<T>(this T value) where T : struct => value;
    }
}
