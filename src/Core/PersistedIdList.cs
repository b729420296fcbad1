using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace SimpleLobby.Core
{
    // A 'steamid|name;...' list kept in a config entry (the whitelist and the bans). Every change is
    // written back to the entry at once, which saves the config.
    internal sealed class PersistedIdList
    {
        internal static readonly PersistedIdList Whitelist = new PersistedIdList(() => ModConfig.WhitelistedPlayers);
        internal static readonly PersistedIdList Bans = new PersistedIdList(() => ModConfig.BannedPlayers);

        private readonly Func<ConfigEntry<string>> _entry;

        private PersistedIdList(Func<ConfigEntry<string>> entry)
        {
            _entry = entry;
        }

        // Read from the entry each time, so edits made in the config or the settings menu count.
        internal Dictionary<ulong, string> All
        {
            get
            {
                var all = new Dictionary<ulong, string>();
                foreach (string item in (_entry().Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = item.Split(new[] { '|' }, 2);
                    if (ulong.TryParse(parts[0].Trim(), out ulong id) && id != 0)
                        all[id] = parts.Length > 1 ? parts[1].Trim() : "";
                }
                return all;
            }
        }

        internal int Count => All.Count;

        internal bool Contains(ulong id) => id != 0 && All.ContainsKey(id);

        internal bool Add(ulong id, string name)
        {
            var all = All;
            if (id == 0 || all.ContainsKey(id)) return false;
            all[id] = name ?? "";
            Save(all);
            return true;
        }

        internal bool Remove(ulong id)
        {
            var all = All;
            if (!all.Remove(id)) return false;
            Save(all);
            return true;
        }

        // By id, or by name ignoring case and spaces; an exact name beats partial ones.
        internal List<KeyValuePair<ulong, string>> Find(string query)
        {
            string q = Squash(query);
            if (q.Length == 0) return new List<KeyValuePair<ulong, string>>();
            var all = All;
            if (ulong.TryParse(q, out ulong id) && all.ContainsKey(id))
                return all.Where(kv => kv.Key == id).ToList();
            var exact = all.Where(kv => Squash(kv.Value) == q).ToList();
            return exact.Count > 0 ? exact : all.Where(kv => Squash(kv.Value).Contains(q)).ToList();
        }

        private static string Squash(string s) => (s ?? "").Replace(" ", string.Empty).ToLowerInvariant();

        private void Save(Dictionary<ulong, string> all)
        {
            // ';' and '|' would break the list, so they are dropped from names.
            _entry().Value = string.Join(";", all.Select(kv => kv.Key + "|" + kv.Value.Replace(";", "").Replace("|", "")));
        }
    }
}
