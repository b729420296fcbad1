using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Netcode;

namespace SimpleLobby.Features
{
    // Custom message and sync names that belong to other mods, indexed by the
    // XXHash they travel under on the wire, so an unknown hash can be put to a
    // name. Names are "Mod_event".
    internal static class KnownMods
    {
        /// <summary>
        /// Built on first lookup and kept for the process lifetime; Table is static, so it never
        /// goes stale.
        /// </summary>
        private static Dictionary<ulong, Entry> _byHash;

        /// <summary>
        /// Several names may share one Entry, so different hashes resolve to the same mod label.
        /// </summary>
        private static readonly (string Name, Entry Entry)[] Table = new[]
        {
            ("LCBridgeOverlay_hello", new Entry("LCBridgeOverlay", "interior loot overlay", infoMod: true)),
            ("LCBridgeOverlay_scan", new Entry("LCBridgeOverlay", "interior loot overlay", infoMod: true)),
            ("LCBridgeOverlay_state", new Entry("LCBridgeOverlay", "interior loot overlay", infoMod: true)),
            ("LCBridgeOverlay_policy", new Entry("LCBridgeOverlay", "interior loot overlay", infoMod: true)),
        };

        internal readonly struct Entry
        {
            internal readonly string Mod;
            internal readonly string What;
            internal readonly bool InfoMod; // diagnostic traffic, not gameplay
            internal Entry(string mod, string what, bool infoMod)
            {
                Mod = mod;
                What = what;
                InfoMod = infoMod;
            }
        }

        /// <summary>
        /// Lazy and unlocked; a race on first use only builds the same map twice, with the same
        /// keys and entries.
        /// </summary>
        private static Dictionary<ulong, Entry> Map()
        {
            if (_byHash != null)
            {
                return _byHash;
            }
            _byHash = new Dictionary<ulong, Entry>();
            foreach ((string name, Entry entry) in Table)
            {
                // Index both the 32-bit and the 64-bit hash so a miss on one cannot
                // hide a match on the other.
                _byHash[XXHash.Hash32(name)] = entry;
                // A 32-bit hash widens into the same ulong key space, so if it equals another
                // name's 64-bit hash the later write wins.
                _byHash[XXHash.Hash64(name)] = entry;
            }
            return _byHash;
        }

        internal static bool TryGet(ulong hash, out Entry entry)
        {
            try
            {
                // A failure while building the map is logged and reported as unknown, so callers
                // treat it as a miss and never see a throw.
                return Map().TryGetValue(hash, out entry);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("[KnownMods] " + e);
                entry = default;
                return false;
            }
        }

        // Short human label, or null when we don't know the mod.
        internal static string Describe(ulong hash)
        {
            return TryGet(hash, out Entry e) ? e.Mod + " (" + e.What + ")" : null;
        }
    }
}
