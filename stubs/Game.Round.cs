// Stand-in for the game's own classes (Assembly-CSharp): hosting, the ship scene and its round, chat,
// the terminal, the lever and the crew list; and for the types of its libraries that they name: Unity's
// Input System (InputAction), TextMeshPro (TMP_InputField) and DunGen (DungeonFlow). Plain fields and
// methods, with the parameter names that patches bind to; each server RPC that a guard or patch names
// has its netcode handler. The game's flow exists only where SimpleLobby passes through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using static Unity.Netcode.NetworkBehaviour;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        /// <summary>
        /// Empty in this stub, unlike the Input System's CallbackContext, which carries the
        /// triggering action, its phase and ReadValue; callers here can only pass default.
        /// </summary>
        public struct CallbackContext { }
    }
}

namespace TMPro
{
    /// <summary>
    /// Derives straight from MonoBehaviour in this stub, while TextMeshPro's TMP_InputField derives
    /// from Unity UI's Selectable.
    /// </summary>
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A plain field in this stub, while in TextMeshPro text is a property whose setter also
        /// updates the shown text and raises onValueChanged.
        /// </summary>
        public string text = "";
        /// <summary>
        /// Starts at 50 in this stub, while TextMeshPro's TMP_InputField starts with a limit of 0,
        /// meaning no limit; nothing here enforces the limit when text is set.
        /// </summary>
        public int characterLimit = 50;
    }
}

namespace DunGen.Graph
{
    /// <summary>
    /// Derives straight from UnityEngine.Object and holds nothing in this stub, while DunGen's
    /// DungeonFlow is a ScriptableObject that holds the dungeon graph.
    /// </summary>
    public class DungeonFlow : UnityEngine.Object { }
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class EnemyType { public string enemyName; public bool isOutsideEnemy; }
public class SpawnableEnemyWithRarity { public EnemyType enemyType; }
public class EnemyAI : NetworkBehaviour { public EnemyType enemyType; public bool isEnemyDead; }
public class IndoorMapType { public DunGen.Graph.DungeonFlow dungeonFlow; }

public class SelectableLevel
{
    public string PlanetName;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class UnlockableItem { public string unlockableName; public bool canBeStored = true; }
public class UnlockablesList { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }
public class PlaceableShipObject : MonoBehaviour { public int unlockableID; }
public class HostSettings { public bool isLobbyPublic; }
public class InteractTrigger : MonoBehaviour { public bool interactable = true; }

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    private void Awake() => Instance = this;

    public void DespawnEnemyServerRpc(NetworkObjectReference enemyNetworkObject)
    {
        if (ToServer(nameof(DespawnEnemyServerRpc), enemyNetworkObject)) return;
        if (enemyNetworkObject.TryGet(out NetworkObject no)) no.Despawn();
    }

    static void __rpc_handler_3840785488(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference enemyNetworkObject);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((RoundManager)target).DespawnEnemyServerRpc(enemyNetworkObject);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class ShipLights : NetworkBehaviour
{
    public void SetShipLightsServerRpc(bool setLightsOn) => ToServer(nameof(SetShipLightsServerRpc), setLightsOn);

    static void __rpc_handler_1625678258(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setLightsOn);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipLights)target).SetShipLightsServerRpc(setLightsOn);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    public void PressTeleportButtonServerRpc() => ToServer(nameof(PressTeleportButtonServerRpc));

    static void __rpc_handler_389447712(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipTeleporter)target).PressTeleportButtonServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class Terminal : NetworkBehaviour
{
    public AudioClip[] syncedAudios = { new AudioClip(), new AudioClip() };
    public int groupCredits = 60;
    public List<int> orderedItemsFromTerminal = new List<int>();

    public void SetTerminalInUseServerRpc(bool inUse) => ToServer(nameof(SetTerminalInUseServerRpc), inUse);

    public void SyncTerminalValuesServerRpc() => ToServer(nameof(SyncTerminalValuesServerRpc));
    public void PlayTerminalAudioServerRpc(int clipIndex) => ToServer(nameof(PlayTerminalAudioServerRpc), clipIndex);

    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        if (ToServer(nameof(BuyItemsServerRpc), boughtItems, newGroupCredits, numItemsInShip)) return;
        orderedItemsFromTerminal.AddRange(boughtItems);
        groupCredits = newGroupCredits;
    }

    static void __rpc_handler_4003509079(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool inUse);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Terminal)target).SetTerminalInUseServerRpc(inUse);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2039928764(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Terminal)target).SyncTerminalValuesServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_1713627637(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int clipIndex);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Terminal)target).PlayTerminalAudioServerRpc(clipIndex);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_4003509080(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int[] boughtItems);
        reader.ReadValueSafe(out int newGroupCredits);
        reader.ReadValueSafe(out int numItemsInShip);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Terminal)target).BuyItemsServerRpc(boughtItems, newGroupCredits, numItemsInShip);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (ToServer(nameof(PlaceShipObjectServerRpc), newPosition, newRotation, objectRef, playerWhoMoved)) return;
        if (objectRef.TryGet(out NetworkObject no)) no.transform.position = newPosition;
    }

    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (ToServer(nameof(StoreObjectServerRpc), objectRef, playerWhoStored)) return;
        if (objectRef.TryGet(out NetworkObject no)) no.gameObject.SetActive(false);
    }

    static void __rpc_handler_861494715(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out Vector3 newPosition);
        reader.ReadValueSafe(out Vector3 newRotation);
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoMoved);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipBuildModeManager)target).PlaceShipObjectServerRpc(newPosition, newRotation, objectRef, playerWhoMoved);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_3086821980(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoStored);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipBuildModeManager)target).StoreObjectServerRpc(objectRef, playerWhoStored);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public bool leverHasBeenPulled;

    // Before the game has started only the host may start it.
    public void Update()
    {
        if (IsServer || GameNetworkManager.Instance.gameHasStarted) return;
        triggerScript.interactable = false;
    }

    public void StartGame()
    {
        if (!GameNetworkManager.Instance.gameHasStarted && !triggerScript.interactable) return;
        leverHasBeenPulled = true;
        PlayLeverPullEffectsServerRpc(true);
        StartOfRound.Instance.StartGameServerRpc();
    }

    public void PlayLeverPullEffectsServerRpc(bool leverPulled)
    {
        if (ToServer(nameof(PlayLeverPullEffectsServerRpc), leverPulled)) return;
        leverHasBeenPulled = leverPulled;
    }

    static void __rpc_handler_2406447821(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool leverPulled);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartMatchLever)target).PlayLeverPullEffectsServerRpc(leverPulled);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class PlayerListSlot
{
    public bool isConnected;
    public ulong playerSteamId;
    public string username = "";
    public GameObject slotContainer = new GameObject("PlayerListSlot");
    public PlayerListSlot() => slotContainer.SetActive(false);
}

public class QuickMenuManager : MonoBehaviour
{
    public PlayerListSlot[] playerListSlots = Enumerable.Range(0, 4).Select(_ => new PlayerListSlot()).ToArray();

    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
        if (playerObjectId < 0 || playerObjectId >= playerListSlots.Length) return;
        PlayerListSlot slot = playerListSlots[playerObjectId];
        slot.isConnected = true;
        slot.playerSteamId = steamId;
        slot.username = playerName;
        slot.slotContainer.SetActive(true);
    }

    public void RemoveUserFromPlayerList(int playerObjectId)
    {
        PlayerListSlot slot = playerListSlots[playerObjectId];
        slot.isConnected = false;
        slot.playerSteamId = 0;
        slot.username = "";
        slot.slotContainer.SetActive(false);
    }

    public void DisableInviteFriendsButton() { }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    /// <summary>The chat lines shown on this screen, oldest first.</summary>
    public readonly List<string> ChatLines = new List<string>();
    public TMPro.TMP_InputField chatTextField;
    public bool typingIndicator;
    private void Awake() => Instance = this;

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        string line = string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage;
        ChatLines.Add(line);
        Console.WriteLine("[Chat] " + line);
    }

    public void EnableChat_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) => typingIndicator = true;

    // Vanilla sends what was typed when it is shorter than 50 characters.
    public void SubmitChat_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        string text = chatTextField.text;
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        if (!string.IsNullOrEmpty(text) && text.Length < 50) AddPlayerChatMessageServerRpc(text, (int)me.playerClientId);
        chatTextField.text = "";
        typingIndicator = false;
    }

    /// <summary>The host opens the chat box, types a line (the box takes up to its limit) and sends it.</summary>
    public void Type(string line)
    {
        EnableChat_performed(default);
        chatTextField.text = line.Length > chatTextField.characterLimit ? line.Substring(0, chatTextField.characterLimit) : line;
        SubmitChat_performed(default);
    }

    public void AddTextMessageServerRpc(string chatMessage)
    {
        if (ToServer(nameof(AddTextMessageServerRpc), chatMessage)) return;
        AddTextMessageClientRpc(chatMessage);
    }

    public void AddTextMessageClientRpc(string chatMessage)
    {
        if (ClientRpcSent(nameof(AddTextMessageClientRpc), chatMessage)) return;
        AddChatMessage(chatMessage, "");
    }

    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId)
    {
        if (ToServer(nameof(AddPlayerChatMessageServerRpc), chatMessage, playerId)) return;
        AddPlayerChatMessageClientRpc(chatMessage, playerId);
    }

    public void AddPlayerChatMessageClientRpc(string chatMessage, int playerId)
    {
        if (ClientRpcSent(nameof(AddPlayerChatMessageClientRpc), chatMessage, playerId)) return;
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        AddChatMessage(chatMessage, playerId >= 0 && playerId < all.Length ? all[playerId].playerUsername : "", playerId);
    }

    public void AlarmHornServerRpc() => ToServer(nameof(AlarmHornServerRpc));

    static void __rpc_handler_1568596901(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool displayMessageSound);
        reader.ReadValueSafe(out string chatMessage);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AddTextMessageClientRpc(chatMessage);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2787681914(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string chatMessage);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AddTextMessageServerRpc(chatMessage);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2930587515(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string chatMessage);
        reader.ReadValueSafe(out int playerId);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AddPlayerChatMessageServerRpc(chatMessage, playerId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_1597427384(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AlarmHornServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public int gameVersionNum = 72;
    public int saveFileNum;
    public bool gameHasStarted;
    public bool disableSteam;
    public bool isHostingGame;
    public Lobby? currentLobby;
    public string steamLobbyName = "Ship";
    public HostSettings lobbyHostSettings = new HostSettings { isLobbyPublic = true };
    public List<SteamId> steamIdsInLobby = new List<SteamId>();
    public PlayerControllerB localPlayerController;
    /// <summary>How often the host opened Steam's invite overlay.</summary>
    public int inviteOverlaysOpened;
    private void Awake() => Instance = this;

    /// <summary>Stands up a hosted game: the network host, the ship scene and a Steam lobby.</summary>
    public void StartHost()
    {
        var netGo = new GameObject("NetworkManager");
        NetworkManager nm = netGo.AddComponent<NetworkManager>();
        nm.NetworkConfig.NetworkTransport = netGo.AddComponent<FacepunchTransport>();
        nm.ConnectionApprovalCallback = ConnectionApproval;
        nm.OnClientConnectedCallback += Singleton_OnClientConnectedCallback;
        nm.OnClientDisconnectCallback += Singleton_OnClientDisconnectCallback;
        SteamMatchmaking.OnLobbyCreated += SteamMatchmaking_OnLobbyCreated;
        SteamMatchmaking.OnLobbyMemberJoined += SteamMatchmaking_OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += SteamMatchmaking_OnLobbyMemberLeave;
        nm.StartHost();
        isHostingGame = true;
        StartOfRound.BuildShip();
        localPlayerController = StartOfRound.Instance.allPlayerScripts[0];
        SteamMatchmaking.CreateLobbyAsync(4);
    }

    /// <summary>Leaves the hosted game: the scene goes and the network host stops.</summary>
    public void Disconnect()
    {
        SteamMatchmaking.OnLobbyCreated -= SteamMatchmaking_OnLobbyCreated;
        SteamMatchmaking.OnLobbyMemberJoined -= SteamMatchmaking_OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= SteamMatchmaking_OnLobbyMemberLeave;
        LeaveCurrentSteamLobby();
        NetworkManager.Singleton?.Shutdown();
        isHostingGame = gameHasStarted = false;
        if (StartOfRound.Instance != null) Destroy(StartOfRound.Instance.gameObject);
    }

    // Vanilla's checks: version, kicked players, full lobby, game already started.
    public void ConnectionApproval(ConnectionApprovalRequest request, ConnectionApprovalResponse response)
    {
        response.Approved = true;
        if (request.ClientNetworkId == NetworkManager.Singleton.LocalClientId) return;
        string[] fields = Encoding.ASCII.GetString(request.Payload).Split(',');
        StartOfRound sor = StartOfRound.Instance;
        string reason = fields[0] != gameVersionNum.ToString() ? "Game version mismatch! Their version: " + gameVersionNum + ". Your version: " + fields[0]
            : fields.Length > 1 && ulong.TryParse(fields[1], out ulong id) && sor.KickedClientIds.Contains(id) ? "You cannot rejoin after being kicked."
            : sor.connectedPlayersAmount + 1 >= sor.allPlayerScripts.Length ? "Lobby is full!"
            : gameHasStarted ? "Game has already started!"
            : null;
        if (reason == null) return;
        response.Approved = false;
        response.Reason = reason;
    }

    public void Singleton_OnClientConnectedCallback(ulong clientId)
    {
        if (NetworkManager.Singleton.IsServer) StartOfRound.Instance.OnClientConnect(clientId);
    }

    public void Singleton_OnClientDisconnectCallback(ulong clientId)
    {
        if (StartOfRound.Instance != null && NetworkManager.Singleton.IsServer) StartOfRound.Instance.OnClientDisconnect(clientId);
    }

    public void SteamMatchmaking_OnLobbyCreated(Result result, Lobby lobby)
    {
        if (result != Result.OK) return;
        currentLobby = lobby;
        if (lobbyHostSettings.isLobbyPublic) lobby.SetPublic();
        else lobby.SetFriendsOnly();
        lobby.SetData("name", steamLobbyName);
        lobby.SetData("vers", gameVersionNum.ToString());
        lobby.SetData("dmods", BepInEx.Bootstrap.Chainloader.PluginInfos.Count > 0 ? "t" : "f");
        lobby.SetData("joinable", "true");
        steamIdsInLobby.Add(SteamClient.SteamId);
    }

    // The game lists a Steam user in the pause menu crew list as soon as they enter the lobby.
    public void SteamMatchmaking_OnLobbyMemberJoined(Lobby lobby, Friend friend)
    {
        steamIdsInLobby.Add(friend.Id);
        QuickMenuManager menu = FindObjectOfType<QuickMenuManager>();
        int free = Array.FindIndex(menu.playerListSlots, s => !s.isConnected);
        if (free >= 0) menu.AddUserToPlayerList(friend.Id, friend.Name, free);
    }

    public void SteamMatchmaking_OnLobbyMemberLeave(Lobby lobby, Friend friend) => steamIdsInLobby.Remove(friend.Id);

    public void SetLobbyJoinable(bool joinable)
    {
        if (!currentLobby.HasValue) return;
        currentLobby.Value.SetJoinable(joinable);
        currentLobby.Value.SetData("joinable", joinable ? "true" : "false");
    }

    // Vanilla leaves the Steam lobby at the first landing.
    public void LeaveLobbyAtGameStart() => LeaveCurrentSteamLobby();

    public void LeaveCurrentSteamLobby()
    {
        if (currentLobby.HasValue && SteamMatchmaking.Lobbies.ContainsKey(currentLobby.Value.Id)) currentLobby.Value.Leave();
        currentLobby = null;
    }

    public void SetCurrentLobbyNull() => currentLobby = null;

    public void InviteFriendsUI()
    {
        inviteOverlaysOpened++;
        Console.WriteLine("[Steam] the friends invite overlay opens.");
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public List<ulong> KickedClientIds = new List<ulong>();
    public int connectedPlayersAmount;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool beganLoadingNewLevel;
    public bool travellingToNewLevel;
    public bool firingPlayersCutsceneRunning;
    public bool shipDoorsClosed;
    public bool magnetOn;
    public GameObject testRoom;
    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public int randomMapSeed = 1;
    public int collidersAndRoomMaskAndDefault = 2305;
    private void Awake() => Instance = this;
    private void Start() { }
    private void OnDestroy() { }

    /// <summary>The ship scene of a hosted game, with the host in slot 0.</summary>
    internal static void BuildShip()
    {
        GameObject Child(string name, Transform parent, Vector3 at)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            return g;
        }
        T Net<T>(string name, Transform parent, Vector3 at) where T : Component
        {
            GameObject g = Child(name, parent, at);
            g.AddComponent<NetworkObject>().Spawn();
            return g.AddComponent<T>();
        }

        StartOfRound sor = Net<StartOfRound>("StartOfRound", null, Vector3.zero);
        Transform root = sor.transform;
        sor.elevatorTransform = Child("HangarShip", root, Vector3.zero).transform;
        sor.propsContainer = Child("Props", root, Vector3.zero).transform;
        sor.shipBounds = Child("ShipBounds", sor.elevatorTransform, new Vector3(0, 2, 0)).AddComponent<BoxCollider>();
        sor.shipBounds.size = new Vector3(24, 8, 14);
        sor.shipBounds.enabled = false;
        sor.shipInnerRoomBounds = Child("ShipInnerRoom", sor.elevatorTransform, new Vector3(0, 2, 0)).AddComponent<BoxCollider>();
        sor.shipInnerRoomBounds.size = new Vector3(16, 6, 10);
        sor.shipInnerRoomBounds.enabled = false;
        Child("ShipFloor", sor.elevatorTransform, new Vector3(0, -0.5f, 0)).AddComponent<BoxCollider>().size = new Vector3(24, 1, 14);
        sor.levels = new[] { "41 Experimentation", "220 Assurance", "56 Vow", "71 Gordion" }
            .Select((n, i) => new SelectableLevel { PlanetName = n, levelID = i }).ToArray();
        sor.currentLevel = sor.levels[0];
        sor.SetPlanetsWeather();
        sor.unlockablesList.unlockables.AddRange(new[]
        {
            new UnlockableItem { unlockableName = "Terminal", canBeStored = false },
            new UnlockableItem { unlockableName = "Cupboard" },
            new UnlockableItem { unlockableName = "Teleporter", canBeStored = false },
        });
        sor.allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            PlayerControllerB p = Net<PlayerControllerB>("Player (" + i + ")", root, new Vector3(0, 0, 0));
            p.playerClientId = (ulong)i;
            p.playerUsername = "Player #" + i;
            Child("ScavengerModel", p.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelArms = Child("Arms", p.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelArms.enabled = false;
            sor.allPlayerScripts[i] = p;
        }
        PlayerControllerB host = sor.allPlayerScripts[0];
        host.isPlayerControlled = host.sentPlayerValues = host.isInElevator = host.isInHangarShipRoom = true;
        host.playerSteamId = SteamClient.SteamId;
        host.playerUsername = SteamFriends.NameOf(SteamClient.SteamId);
        sor.ClientPlayerList[NetworkManager.Singleton.LocalClientId] = 0;

        Net<HUDManager>("HUD", root, Vector3.zero).chatTextField = Child("ChatField", root, Vector3.zero).AddComponent<TMPro.TMP_InputField>();
        Net<Terminal>("Terminal", sor.elevatorTransform, new Vector3(4, 0, 3));
        sor.unlockablesList.unlockables[0].unlockableName = "Terminal";
        StartMatchLever lever = Net<StartMatchLever>("StartGameLever", sor.elevatorTransform, new Vector3(-6, 1, 2));
        lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
        Net<ShipLights>("ShipLights", sor.elevatorTransform, new Vector3(0, 4, 0));
        Net<ShipTeleporter>("Teleporter", sor.elevatorTransform, new Vector3(-4, 0, -3));
        Net<ShipBuildModeManager>("ShipBuildModeManager", root, Vector3.zero);
        Net<RoundManager>("RoundManager", root, Vector3.zero);
        Child("TimeOfDay", root, Vector3.zero).AddComponent<TimeOfDay>();
        Child("QuickMenu", root, Vector3.zero).AddComponent<QuickMenuManager>().AddUserToPlayerList(host.playerSteamId, host.playerUsername, 0);
        DepositItemsDesk desk = Net<DepositItemsDesk>("DepositCounter", root, new Vector3(60, 0, 0));
        desk.triggerCollider = desk.gameObject.AddComponent<BoxCollider>();
        GameObject container = Child("DeskObjectsContainer", desk.transform, new Vector3(0, 1, 0));
        desk.deskObjectsContainer = container.AddComponent<NetworkObject>();
        desk.deskObjectsContainer.Spawn();
    }

    // A re-roll of every moon's weather from the map seed.
    public void SetPlanetsWeather()
    {
        var rng = new System.Random(randomMapSeed);
        foreach (SelectableLevel l in levels) l.currentWeather = (LevelWeatherType)rng.Next(-1, 6);
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevelWeather = currentLevel.currentWeather;
    }

    public void SetMapScreenInfoToCurrentLevel() { }

    public void Update() { }

    // A client was let in: it gets the first free slot (vanilla falls back on slot 0, the host's own,
    // which fails).
    public void OnClientConnect(ulong clientId)
    {
        int slot = Array.FindIndex(allPlayerScripts, p => !p.isPlayerControlled && !ClientPlayerList.ContainsValue(Array.IndexOf(allPlayerScripts, p)));
        if (slot < 0) throw new InvalidOperationException("no free player slot for client " + clientId);
        PlayerControllerB player = allPlayerScripts[slot];
        ClientPlayerList[clientId] = slot;
        player.actualClientId = clientId;
        player.NetworkObject.OwnerClientId = clientId;
        player.isPlayerControlled = true;
        player.isInElevator = player.isInHangarShipRoom = true;
        player.transform.position = Vector3.zero;
        OnPlayerConnectedClientRpc(clientId, connectedPlayersAmount + 1, ClientPlayerList.Keys.ToArray(), slot);
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId)
    {
        if (ClientRpcSent(nameof(OnPlayerConnectedClientRpc), clientId, connectedPlayers, connectedPlayerIdsOrdered, assignedPlayerObjectId)) return;
        connectedPlayersAmount = connectedPlayers;
        allPlayerScripts[assignedPlayerObjectId].playerClientId = (ulong)assignedPlayerObjectId;
        for (int j = 0; j < connectedPlayersAmount + 1; j++)
            if (j == 0 || !allPlayerScripts[j].IsOwnedByServer) allPlayerScripts[j].isPlayerControlled = true;
        randomMapSeed++;
        SetPlanetsWeather();
    }

    public void OnClientDisconnect(ulong clientId)
    {
        if (ClientPlayerList.TryGetValue(clientId, out int slot)) OnPlayerDC(slot, clientId);
    }

    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        PlayerControllerB p = allPlayerScripts[playerObjectNumber];
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = Math.Max(0, connectedPlayersAmount - 1);
        p.isPlayerControlled = p.isPlayerDead = p.sentPlayerValues = false;
        p.disconnectedMidGame = GameNetworkManager.Instance.gameHasStarted;
        p.NetworkObject.OwnerClientId = NetworkManager.ServerClientId;
        p.playerSteamId = 0;
    }

    public void KickPlayer(int playerObjToKick)
    {
        PlayerControllerB p = allPlayerScripts[playerObjToKick];
        if (!IsServer || !p.isPlayerControlled || playerObjToKick == 0) return;
        if (!KickedClientIds.Contains(p.playerSteamId)) KickedClientIds.Add(p.playerSteamId);
        NetworkManager.Singleton.DisconnectClient(p.actualClientId, "You have been kicked.");
    }

    // The ship lands on the current moon at once.
    public void StartGame()
    {
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (!gnm.gameHasStarted) gnm.LeaveLobbyAtGameStart();
        gnm.gameHasStarted = true;
        inShipPhase = false;
        shipHasLanded = true;
    }

    public void ShipLeave()
    {
        shipHasLanded = false;
        shipIsLeaving = true;
        StartCoroutine(BackInOrbit());
    }

    private IEnumerator BackInOrbit()
    {
        yield return new WaitForSeconds(5f);
        SetShipReadyToLand();
    }

    public void SetShipReadyToLand()
    {
        shipIsLeaving = false;
        inShipPhase = true;
    }

    public void StartGameServerRpc()
    {
        if (ToServer(nameof(StartGameServerRpc))) return;
        if (inShipPhase) StartGame();
    }

    public void EndGameServerRpc(int playerClientId)
    {
        if (ToServer(nameof(EndGameServerRpc), playerClientId)) return;
        if (shipHasLanded) ShipLeave();
    }

    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (ToServer(nameof(ChangeLevelServerRpc), levelID, newGroupCreditsAmount)) return;
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
    }

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        if (ToServer(nameof(BuyShipUnlockableServerRpc), unlockableID, newGroupCreditsAmount)) return;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        var g = new GameObject(unlockablesList.unlockables[unlockableID].unlockableName);
        g.transform.SetParent(elevatorTransform, false);
        g.AddComponent<PlaceableShipObject>().unlockableID = unlockableID;
        g.AddComponent<NetworkObject>().Spawn();
    }

    public void SetDoorsClosedServerRpc(bool closed)
    {
        if (ToServer(nameof(SetDoorsClosedServerRpc), closed)) return;
        shipDoorsClosed = closed;
    }

    public void SetMagnetOnServerRpc(bool on)
    {
        if (ToServer(nameof(SetMagnetOnServerRpc), on)) return;
        magnetOn = on;
    }

    public void SyncShipUnlockablesServerRpc() => ToServer(nameof(SyncShipUnlockablesServerRpc));
    public void SyncSuitsServerRpc() => ToServer(nameof(SyncSuitsServerRpc));
    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId) => ToServer(nameof(SyncAlreadyHeldObjectsServerRpc), joiningClientId);
    public void PlayerLoadedServerRpc(ulong clientId) => ToServer(nameof(PlayerLoadedServerRpc), clientId);

    static void __rpc_handler_1089447320(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).StartGameServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2028434619(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int playerClientId);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).EndGameServerRpc(playerClientId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_1134466287(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int levelID);
        reader.ReadValueSafe(out int newGroupCreditsAmount);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).ChangeLevelServerRpc(levelID, newGroupCreditsAmount);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_3953483456(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int unlockableID);
        reader.ReadValueSafe(out int newGroupCreditsAmount);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).BuyShipUnlockableServerRpc(unlockableID, newGroupCreditsAmount);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2404405395(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool closed);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).SetDoorsClosedServerRpc(closed);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_3212216718(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool on);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).SetMagnetOnServerRpc(on);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_1076853239(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).SyncShipUnlockablesServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_1846610026(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).SyncSuitsServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_682230258(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int joiningClientId);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).SyncAlreadyHeldObjectsServerRpc(joiningClientId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_4249638645(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out ulong clientId);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).PlayerLoadedServerRpc(clientId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

/// <summary>
/// A remote player's client, as the host sees it: it joins over Steam (lobby, transport identity,
/// approval with "gameversion,steamid", then its reports), chats, and leaves.
/// </summary>
public static class RemoteClient
{
    /// <summary>Joins with the Steam id Steam authenticates and the one the client claims. Returns its client id.</summary>
    public static ulong Join(string name, ulong steamId, ulong? claimedSteamId = null, bool reportIn = true)
    {
        ulong claimed = claimedSteamId ?? steamId;
        SteamFriends.Names[steamId] = name;
        SteamFriends.Names[claimed] = name;
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (gnm.currentLobby.HasValue) SteamMatchmaking.MemberJoins(gnm.currentLobby.Value, new Friend { Id = steamId, Name = name });
        ulong clientId = NetworkManager.Singleton.Connect(steamId, gnm.gameVersionNum + "," + claimed);
        if (reportIn && StartOfRound.Instance.ClientPlayerList.ContainsKey(clientId)) ReportIn(clientId, claimed);
        return clientId;
    }

    /// <summary>The joiner's game reports in: its player values, held objects and loaded level.</summary>
    public static void ReportIn(ulong clientId, ulong claimedSteamId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        StartOfRound sor = StartOfRound.Instance;
        if (!sor.ClientPlayerList.TryGetValue(clientId, out int slot)) return;
        nm.ReceiveServerRpc(clientId, sor.allPlayerScripts[slot], "SendNewPlayerValuesServerRpc", claimedSteamId);
        if (sor.ClientPlayerList.ContainsKey(clientId)) nm.ReceiveServerRpc(clientId, sor, "SyncAlreadyHeldObjectsServerRpc", (int)clientId);
        if (sor.ClientPlayerList.ContainsKey(clientId)) nm.ReceiveServerRpc(clientId, sor, "PlayerLoadedServerRpc", clientId);
    }

    public static PlayerControllerB Player(ulong clientId) =>
        StartOfRound.Instance.ClientPlayerList.TryGetValue(clientId, out int slot) ? StartOfRound.Instance.allPlayerScripts[slot] : null;

    /// <summary>A server RPC from this client to one of the host's objects.</summary>
    public static void Rpc(ulong clientId, NetworkBehaviour target, string rpc, params object[] args) =>
        NetworkManager.Singleton.ReceiveServerRpc(clientId, target, rpc, args);

    /// <summary>A chat line typed by this player reaches the host.</summary>
    public static void Say(ulong clientId, string text) =>
        Rpc(clientId, HUDManager.Instance, "AddPlayerChatMessageServerRpc", text, (int)(Player(clientId)?.playerClientId ?? 0));

    public static void Leave(ulong clientId)
    {
        PlayerControllerB p = Player(clientId);
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (p != null && gnm.currentLobby.HasValue && SteamMatchmaking.Lobbies.ContainsKey(gnm.currentLobby.Value.Id))
            SteamMatchmaking.MemberLeaves(gnm.currentLobby.Value, new Friend { Id = p.playerSteamId, Name = p.playerUsername });
        NetworkManager.Singleton.DisconnectClient(clientId);
    }
}
