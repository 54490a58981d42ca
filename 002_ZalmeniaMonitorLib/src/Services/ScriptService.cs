using System;
using System.Collections.Generic;
using System.Reflection;
using NLua;

namespace Zalmenia.Monitor.Lib.Services
{
    /// <summary>
    /// Runs Lua scripts in one Lua state, where the C# functions registered beforehand can be
    /// called by name.
    /// </summary>
    internal class ScriptService
    {
        private static ScriptService instance;
        private ScriptService() { }
        internal static ScriptService Instance => instance ?? (instance = new ScriptService());

        internal readonly Guid guid = Guid.NewGuid();
        private readonly Lua lua = new Lua();
        private readonly List<(string, (MethodBase, string))> functions = [];

        internal void RegisterFunctions(params (string name, (MethodBase method, string description) function)[] registers)
        {
            foreach (var register in registers)
            {
                lua.RegisterFunction(register.name, null, register.function.method);
                functions.RemoveAll(f => f.Item1 == register.name);
                functions.Add(register);
            }
        }

        internal IEnumerable<(string, (MethodBase, string))> GetRegisteredFunctions() => functions.ToArray();

        /// <summary>
        /// Runs the file, then the script text, each when given; a Lua error is logged and gives
        /// false.
        /// </summary>
        internal bool ExecuteLua(string luaFile, string luaScript)
        {
            try
            {
                if (!string.IsNullOrEmpty(luaFile))
                {
                    lua.DoFile(luaFile);
                }

                if (!string.IsNullOrEmpty(luaScript))
                {
                    lua.DoString(luaScript);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.PrintError($"[ExecuteLua] {e.Message}");
                return false;
            }
        }
    }
}
