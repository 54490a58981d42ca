/*
 * Static classes hold only string constants naming a driver runtime and supported variants, so
 * their layout attributes describe no instance data.
 */
using System.Runtime.InteropServices;

namespace Zalmenia.Monitor.Lib
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public static class RuntimeType
    {
        public const string GENESYS_DRIVER = "GENESYS_DRIVER";
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public static class SupportType
    {
        public const string ZENTEVIK = "ZENTEVIK";
        public const string LANRALIN = "LANRALIN";
    }
}
