using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    internal static class PlayerJoinLog
    {
        private static readonly string LogPath = Path.Combine(Paths.ConfigPath, "SimpleLobby.playerlog.txt");
        private static readonly string OldLogPath = Path.Combine(Paths.ConfigPath, "SimpleSell.playerlog.txt");

        // One-time copy from the old SimpleSell filename on upgrade, so a user's join
        // history carries over.
        internal static void MigrateFromSimpleSell()
        {
            try
            {
                // Never overwrites an existing new log, and copies rather than moves, so the old
                // file is left in place.
                if (!File.Exists(LogPath) && File.Exists(OldLogPath))
                {
                    File.Copy(OldLogPath, LogPath);
                    Plugin.Logger.LogInfo("[Migration] copied SimpleSell.playerlog.txt to SimpleLobby.playerlog.txt.");
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog.Migrate] {e}"); }
        }

        /// <summary>
        /// SteamIDs already written this session; a player who leaves and rejoins before
        /// ResetSession is not logged again.
        /// </summary>
        private static readonly HashSet<ulong> _loggedThisSession = new HashSet<ulong>();

        internal static void ResetSession()
        {
            _loggedThisSession.Clear();
        }

        internal static void LogLobbyPlayers()
        {
            try
            {
                var sor = StartOfRound.Instance;
                if (sor?.allPlayerScripts == null) return;
                var localPc = GameNetworkManager.Instance?.localPlayerController;
                foreach (var pc in sor.allPlayerScripts)
                {
                    if (pc == null) continue;
                    if (!pc.isPlayerControlled) continue; // skip empty slots
                    if (pc == localPc) continue;          // skip self
                    if (pc.playerSteamId == 0) continue;  // no SteamID yet

                    // Logging before the username arrives would record an empty or default name.
                    if (!pc.sentPlayerValues) continue; // wait for client to broadcast username

                    // Added only once the line is written, so a player skipped now, or whose line
                    // could not be written, is retried on a later call.
                    if (_loggedThisSession.Contains(pc.playerSteamId)) continue; // already logged

                    // Format is time|steamid|name; the readers split on '|', so a name containing
                    // '|' yields extra fields.
                    File.AppendAllText(LogPath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm}|{pc.playerSteamId}|{pc.playerUsername}\r\n");
                    _loggedThisSession.Add(pc.playerSteamId);
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog] {e}"); }
        }

        /// <summary>
        /// Returns at most one entry per SteamID, the newest matching visit, as (SteamId, Name, LastSeen).
        /// </summary>
        internal static List<(ulong SteamId, string Name, string LastSeen)> FindByName(string query)
        {
            var results = new List<(ulong, string, string)>();
            try
            {
                // A blank query returns nothing instead of matching every line.
                if (!File.Exists(LogPath) || string.IsNullOrWhiteSpace(query)) return results;
                var q = Squash(query);
                var seen = new HashSet<ulong>();
                // Newest first so a re-join surfaces before older visits.
                foreach (var line in File.ReadAllLines(LogPath).Reverse())
                {
                    var parts = line.Split('|');
                    // Extra fields from '|' in a name are tolerated here, though only the part
                    // before it is matched; Recent skips such lines.
                    if (parts.Length < 3) continue;
                    if (!ulong.TryParse(parts[1], out var id)) continue;
                    // Both sides are squashed, so a query made only of symbols becomes empty and
                    // matches every named line.
                    if (!Squash(parts[2]).Contains(q)) continue;
                    if (!seen.Add(id)) continue;
                    results.Add((id, parts[2], parts[0]));
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog.FindByName] {e}"); }
            return results;
        }

        // Lowercase letters and digits only: "DEWDROP8" must find "DewDrop 8".
        private static string Squash(string s)
        {
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Up to count distinct players, newest visit first; count of 0 or less still returns one
        /// entry because the limit is checked after adding.
        /// </summary>
        internal static List<(ulong SteamId, string Name, string LastSeen)> Recent(int count, HashSet<ulong> exclude)
        {
            var results = new List<(ulong SteamId, string Name, string LastSeen)>();
            try
            {
                if (!File.Exists(LogPath)) return results;
                var seen = new HashSet<ulong>();
                foreach (var line in File.ReadAllLines(LogPath).Reverse())
                {
                    var parts = line.Split('|');
                    if (parts.Length != 3) continue;
                    // Id 0 is skipped as a player without a SteamID.
                    if (!ulong.TryParse(parts[1], out var id) || id == 0) continue;
                    if (exclude != null && exclude.Contains(id)) continue;
                    if (!seen.Add(id)) continue;
                    results.Add((id, parts[2], parts[0]));
                    if (results.Count >= count) break;
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog.Recent] {e}"); }
            return results;
        }
    }
}
