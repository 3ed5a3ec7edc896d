/*
 * Marks methods to register with the Lua engine, as globals or in a table.
 */
using System;

namespace MpqViewer
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class LuaExportAttribute : Attribute
    {
        public bool Global = false;
        public string Table = "";
    }
}
