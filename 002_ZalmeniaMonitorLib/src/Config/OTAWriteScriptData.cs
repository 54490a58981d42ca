/*
 * Two internal enums classify a script's parts: word kinds such as bytes, variables and group or
 * body markers, and sentence kinds such as read, write and loop.
 */
using Newtonsoft.Json;
using NLua;
using System;

namespace Zalmenia.Monitor.Lib.Config
{
    internal enum OTAWordType
    {
        Undefined = 0,
        Start,
        Byte,
        Variable,
        Stop,
        Assign,
        Equal,
        NotEqual,
        GroupStart,
        GroupEnd,
        BodyStart,
        BodyEnd
    }
    internal enum OTASentenceType
    {
        Undefined = 0,
        Read,
        Write,
        Assignment,
        Condition,
        Loop,
        Pointer
    }
}
