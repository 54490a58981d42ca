/*
 * Declares a class containing nothing but an empty public constructor.
 */
using Zalmenia.Monitor.Lib.Data;

namespace Zalmenia.Monitor.Lib.Config;

internal class OTAWord
{
    public OTAWord() { }
}
