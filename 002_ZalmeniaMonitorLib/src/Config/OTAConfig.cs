/*
 * Keeps a map from string keys to byte values, created empty.
 */
using System.Collections.Generic;

namespace Zalmenia.Monitor.Lib.Config;

internal class OTAConfig
{
    internal readonly Dictionary<string, byte> Variables = [];
}
