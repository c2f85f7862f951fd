// Stand-in for MonoMod's HookGen, which no registry serves: it keeps the hooks added for a method,
// and the stand-in game's hooked method runs through them instead of being detoured.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
            }
            methodHooks.Add(hookDelegate);
        }

        // The method's own body wrapped in its hooks, each given the rest as orig.
        internal static Action<T> Chain<T>(MethodBase method, Action<T> orig)
        {
            if (hooks.TryGetValue(method, out var methodHooks))
            {
                foreach (var hook in methodHooks)
                {
                    var next = orig;
                    orig = self => hook.DynamicInvoke(next, self);
                }
            }
            return orig;
        }
    }
}
