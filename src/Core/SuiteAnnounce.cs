/*
 * Posts one chat line saying how many of five related plugins are loaded, found by checking their
 * GUIDs in BepInEx's Chainloader plugin table, and names any that are absent. Any exception is
 * logged rather than thrown.
 */
using System;
using System.Linq;

namespace SimpleLobby.Core
{
    internal static class SuiteAnnounce
    {
        private static readonly (string Guid, string Name)[] Suite =
        {
            ("local.simplesell", "SimpleSell"),
            ("local.simpleweather", "SimpleWeather"),
            ("local.simpleblackbox", "SimpleBlackBox"),
            ("local.simpleoptimize", "SimpleOptimize"),
            ("local.simplelobby", "SimpleLobby"),
        };

        internal static void MaybeAnnounce(string myGuid)
        {
            try
            {
                var found = Suite.Where(s => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(s.Guid)).ToList();
                // Only the first installed entry in Suite order announces, so if each plugin
                // passes its own GUID, one line is sent in total.
                if (found.Count == 0 || found[0].Guid != myGuid) { return; }
                if (found.Count == Suite.Length)
                {
                    ChatUtil.Send($"Simple Suite by LannoDor: {found.Count}/{Suite.Length} plugins loaded — /help", false);
                }
                else
                {
                    var missing = string.Join(", ", Suite.Where(s => !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(s.Guid)).Select(s => s.Name));
                    ChatUtil.Send($"Simple Suite by LannoDor: {found.Count}/{Suite.Length} plugins loaded (missing: {missing}) — /help", false);
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[SuiteAnnounce] {ex}"); }
        }
    }
}
