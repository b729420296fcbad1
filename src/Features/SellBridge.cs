/*
 * Resolves the SimpleSell method once, on the first call, and caches the delegate. Later calls
 * only invoke it, and a failed or empty search leaves the delegate null for good.
 */
using System;
using System.Linq;
using System.Reflection;

namespace SimpleLobby.Features
{
    // Hands items the desk beam-block stopped to SimpleSell, an optional dependency wired by
    // reflection: its static NoteDeskBlocked(GrabbableObject). Without SimpleSell nothing happens.
    internal static class SellBridge
    {
        private static bool _looked;
        private static Action<GrabbableObject> _note;

        internal static void NoteDeskBlocked(GrabbableObject obj)
        {
            if (!_looked)
            {
                _looked = true;
                try
                {
                    Assembly sell = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "SimpleSell");
                    // Takes the first type in SimpleSell that has a static
                    // NoteDeskBlocked(GrabbableObject), public or not. An exception from the
                    // search, such as from GetTypes, is logged and leaves _note null.
                    MethodInfo m = sell?.GetTypes()
                        .Select(t => t.GetMethod("NoteDeskBlocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(GrabbableObject) }, null))
                        .FirstOrDefault(x => x != null);
                    if (m != null) _note = (Action<GrabbableObject>)Delegate.CreateDelegate(typeof(Action<GrabbableObject>), m);
                }
                catch (Exception ex) { Plugin.Logger.LogError($"[SellBridge] {ex}"); }
            }
            // Errors thrown inside SimpleSell's method are logged here and not passed to the
            // caller.
            try { _note?.Invoke(obj); }
            catch (Exception ex) { Plugin.Logger.LogError($"[SellBridge] {ex}"); }
        }
    }
}
