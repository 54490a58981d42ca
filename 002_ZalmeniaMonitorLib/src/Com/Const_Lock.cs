namespace Zalmenia.Com.Lib
{
    /// <summary>
    /// Locks shared across the product; every device call takes Monitor.
    /// </summary>
    internal static class Const_Lock
    {
        internal static readonly object Monitor = new object();
    }
}
