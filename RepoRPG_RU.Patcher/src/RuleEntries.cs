using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RepoRPG_RU
{
    /// <summary>Точка перевода уже собранной фразы.</summary>
    internal sealed class HookRule
    {
        public string Type, Method;
        public string[] Params;
        public string Source;
    }

    /// <summary>Точка перевода там, где текст только передают дальше, не смотря в него.</summary>
    internal sealed class CallRule
    {
        public string Type, Method;
        public int[] Args;
        public bool External;
    }

}
