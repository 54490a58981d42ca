/*
 * Declares a class whose only member is an empty public constructor.
 */
using Zalmenia.Monitor.Lib.Data;

namespace Zalmenia.Monitor.Lib.Config;

class OTASentence
{
    public OTASentence() { }
}
