// The example host: loads SimpleLobby as BepInEx would, hosts a game on the stand-ins, then reads
// lines from standard input. A line is chat typed by the host, except
//   join <name> <steamid> [claimed id]
//                           a remote client connects and reports in (claiming another id: forged)
//   say <name> <text>       that player's chat reaches the host
//   leave <name>            that player leaves
// The clock advances between lines; chat, log lines and what goes to remote clients are printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;

BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "run", "BepInEx", "config");
Chainloader.Load<SimpleLobby.Plugin>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().StartHost();
var players = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
int wireSeen = 0;

void Tick(float seconds)
{
    Engine.Run(seconds);
    List<WireMessage> wire = NetworkManager.Singleton.Wire;
    for (; wireSeen < wire.Count; wireSeen++)
    {
        WireMessage m = wire[wireSeen];
        string text = m.Hash == 1568596901 && m.Data != null ? Whispered(m.Data) : m.ToString();
        Console.WriteLine("[Wire] " + (text == m.ToString() ? text : $"-> client {m.To}: AddTextMessageClientRpc {text}"));
    }
}

string Whispered(byte[] data)
{
    var r = new FastBufferReader(data);
    r.ReadValueSafe(out bool _);
    r.ReadValueSafe(out string s);
    return s;
}

Tick(1f);
Console.WriteLine("Hosting. Type chat, or: join <name> <steamid> | say <name> <text> | leave <name>");
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    Console.WriteLine("> " + line);
    if (w.Length == 0) { Tick(1f); continue; }
    string[] ids = w.Length == 3 ? w[2].Split(' ') : new string[0];
    if (w[0] == "join" && ulong.TryParse(ids.FirstOrDefault(), out ulong steam))
        players[w[1]] = RemoteClient.Join(w[1], steam, ids.Length > 1 && ulong.TryParse(ids[1], out ulong claimed) ? claimed : (ulong?)null);
    else if (w.Length == 3 && w[0] == "say" && players.TryGetValue(w[1], out ulong speaker))
        RemoteClient.Say(speaker, w[2]);
    else if (w.Length == 2 && w[0] == "leave" && players.TryGetValue(w[1], out ulong leaver))
        RemoteClient.Leave(leaver);
    else if (line.Length > 0)
        HUDManager.Instance.Type(line);
    Tick(1f);
}
// Standard input ended: the host leaves the lobby, which ends the session (and its log).
GameNetworkManager.Instance.Disconnect();
