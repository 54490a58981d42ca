using System;

namespace Zalmenia.Com.Lib
{
    /// <summary>
    /// One lazily made instance per type, shared by every caller.
    /// </summary>
    public static class Singleton<T> where T : class
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance => instance.Value;
    }
}
