namespace TooManyLags.Example;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using BepInEx;
using BepInEx.Bootstrap;

using HarmonyLib;

using UnityEngine;

using Object = UnityEngine.Object;

// One game process of the stand-in: a dedicated server or a client with a local player, with the plugins loaded the way
// BepInEx loads them. Console lines go through Execute: the host commands below, otherwise the Terminal command they name.
public sealed partial class Host : IDisposable {
    private const float FrameSeconds = 0.02f;
    private static readonly int PlayerName = "playerName".GetStableHashCode();
    private static readonly FieldInfo PluginInstance = AccessTools.Field(typeof(Plugin), "instance");
    private static Harmony watch;

    private readonly string name;
    private GameObject world;
    private GameObject prefabs;
    private GameObject camera;
    private Player player;
    private bool joined;
    private bool disposed;

    private Host(bool server, string name) {
        IsServer = server;
        this.name = name;
    }

    public int Port { get; private set; }

    public bool IsServer { get; }

    // The console the commands print to (its m_chatBuffer holds every line, including replies that arrive later).
    public Terminal Terminal { get; private set; }

    // Set by the `quit` command.
    public bool QuitRequested { get; private set; }

    // A dedicated server listening on 127.0.0.1:port (0 picks a free port, see Port). adminlist.txt is read from configFolder.
    public static Host Server(int port, string configFolder, bool withObberio = true) {
        var host = new Host(true, "server");
        try {
            host.Start(configFolder, withObberio);
            foreach (var line in ReadList(Path.Combine(configFolder, "adminlist.txt"))) {
                ZNet.instance.m_adminList.Add(line);
            }
            var socket = ZSocket.Listen(port);
            ZNet.instance.Listen(socket);
            host.Port = socket.GetHostPort();
            host.Tick();
            return host;
        } catch {
            host.Dispose();
            throw;
        }
    }

    // A client that joins the server on 127.0.0.1:port as `name` (its id for adminlist.txt) and spawns its local player;
    // with lag, everything it sends leaves that many milliseconds late.
    public static Host Client(int port, string name, string configFolder, bool withObberio = true, int lag = 0) {
        var host = new Host(false, name);
        try {
            host.Start(configFolder, withObberio);
            host.Port = port;
            host.Tick();
            var socket = ZSocket.Connect("127.0.0.1", port, name);
            socket.m_sendDelay = lag;
            ZNet.instance.Connect(socket);
            if (!host.RunUntil(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady(), 10)) {
                throw new InvalidOperationException("No answer from the server on 127.0.0.1:" + port + ".");
            }
            host.joined = true;
            host.SpawnPlayer();
            host.Tick();
            return host;
        } catch {
            host.Dispose();
            throw;
        }
    }

    private void Start(string configFolder, bool withObberio) {
        WatchSession();
        Directory.CreateDirectory(configFolder);
        Paths.ConfigPath = configFolder;
        Application.isBatchMode = IsServer;
        ZNet.SetServer(IsServer, IsServer, IsServer);
        // BepInEx loads the plugins at game start, before the world exists.
        var assemblies = new List<Assembly>();
        if (withObberio) {
            assemblies.Add(typeof(FiresGhettoNetworkMod.FiresGhettoNetworkMod).Assembly);
        }
        assemblies.Add(typeof(Plugin).Assembly);
        assemblies.AddRange(ModsToLoad());
        Chainloader.Load(assemblies);

        world = new GameObject("_NetScene");
        world.AddComponent<ZoneSystem>();
        world.AddComponent<ZNet>();
        var scene = world.AddComponent<ZNetScene>();
        world.AddComponent<MonoUpdaters>();
        Terminal = world.AddComponent<Terminal>();
        AddStatusEffects(world.AddComponent<ObjectDB>());
        if (!IsServer) {
            world.AddComponent<InventoryGui>();
            world.AddComponent<EnemyHud>();
            camera = new GameObject("GameCamera");
            camera.AddComponent<GameCamera>();
            camera.AddComponent<Camera>();
        }
        // Templates sit under an inactive root, so they never update; instances are clones of them.
        prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        ZNetView.m_forceDisableInit = true;
        try {
            var player = CharacterTemplate("Player", false, ZDO.ObjectType.Prioritized, typeof(Player));
            player.GetComponent<Player>().m_faction = Character.Faction.Players;
            scene.m_prefabs.Add(player);
            scene.m_prefabs.Add(Template("piece_chest_wood", true, ZDO.ObjectType.Default, typeof(Container)));
            scene.m_prefabs.Add(Template("wood_door", true, ZDO.ObjectType.Default, typeof(Door)));
            scene.m_prefabs.Add(Template("sign", true, ZDO.ObjectType.Default, typeof(Sign)));
            scene.m_prefabs.Add(Template("portal_wood", true, ZDO.ObjectType.Default, typeof(TeleportWorld)));
            var boar = Template("Boar", true, ZDO.ObjectType.Default, typeof(ZSyncTransform), typeof(Character), typeof(MonsterAI));
            boar.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
            scene.m_prefabs.Add(boar);
            scene.m_prefabs.Add(Mob("Greydwarf", Character.Faction.ForestMonsters, false));
            scene.m_prefabs.Add(Mob("Eikthyr", Character.Faction.Boss, true));
            scene.m_prefabs.Add(Piece("wood_floor", new Vector3(2f, 0.5f, 2f)));
            scene.m_prefabs.Add(Piece("wood_wall", new Vector3(2f, 2f, 0.2f)));
            AddObjectPrefabs(scene);
        } finally {
            ZNetView.m_forceDisableInit = false;
        }
    }

    private GameObject Template(string prefab, bool persistent, ZDO.ObjectType type, params Type[] components) {
        var template = new GameObject(prefab);
        template.transform.SetParent(prefabs.transform, false);
        var view = template.AddComponent<ZNetView>();
        view.m_persistent = persistent;
        view.m_type = type;
        var add = typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes);
        foreach (var component in components) {
            add.MakeGenericMethod(component).Invoke(template, null);
        }
        return template;
    }

    // Like Game.SpawnPlayer: the player prefab is instantiated (its ZNetView creates and owns the ZDO) and becomes the character of this peer.
    private void SpawnPlayer() {
        var template = ZNetScene.instance.GetPrefab("Player".GetStableHashCode());
        var go = Object.Instantiate(template, Vector3.zero, Quaternion.identity);
        player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.GetComponent<ZNetView>().GetZDO().Set(PlayerName, name);
        camera.transform.position = go.transform.position;
        ZNet.instance.SetReferencePosition(go.transform.position);
        ZNet.instance.SetCharacterID(player.GetZDOID());
    }

    // The plugin does not log a client session it starts or stops, so the host reports it (Plugin.ApplyServerSession / ClearClientSession).
    private static void WatchSession() {
        if (watch != null) {
            return;
        }
        watch = new Harmony("example.host.session");
        var before = new HarmonyMethod(typeof(Host), nameof(BeforeSession));
        watch.Patch(AccessTools.Method(typeof(Plugin), "ApplyServerSession"), before, new HarmonyMethod(typeof(Host), nameof(AfterApply)));
        watch.Patch(AccessTools.Method(typeof(Plugin), "ClearClientSession"), before, new HarmonyMethod(typeof(Host), nameof(AfterClear)));
    }

    private static bool SessionActive() {
        var plugin = PluginInstance.GetValue(null);
        return plugin != null && (Traverse.Create(plugin).Field<bool>("sessionStarted").Value || Traverse.Create(plugin).Field<bool>("enabledMod").Value);
    }

    private static void BeforeSession(out bool __state) {
        __state = SessionActive();
    }

    private static void AfterApply(bool __state, bool enabled, bool mobs, bool automaticObberio, bool playerSimulation) {
        if (!__state && SessionActive()) {
            Console.Out.WriteLine("[Host] TooManyLags server session applied: enabled=" + enabled + ", mobs=" + mobs + ", automatic FiresGhettoNetworking setup=" + automaticObberio + ", player simulation=" + playerSimulation);
        }
    }

    private static void AfterClear(bool __state) {
        if (__state && !SessionActive()) {
            Console.Out.WriteLine("[Host] TooManyLags client session cleared");
        }
    }

    // One frame of the game loop. A client that lost its server leaves the session, as the game's logout does (ZNet.Shutdown).
    public void Tick() {
        EngineLoop.Tick(FrameSeconds);
        CheckAnswers();
        TypeText();
        if (joined && ZNet.instance && ZNet.instance.GetServerPeer() == null) {
            joined = false;
            Terminal.AddString("Disconnected from the server.");
            ZNet.instance.Shutdown();
        }
    }

    // Runs frames until the condition holds or the time is up, letting the sockets move between frames.
    public bool RunUntil(Func<bool> condition, double seconds) {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds) {
            if (condition()) {
                return true;
            }
            Tick();
            Thread.Sleep(5);
        }
        return condition();
    }

    // Runs one console line and returns what it printed (a reply the server sends later is printed when it arrives).
    public string Execute(string line) {
        int start = Terminal.m_chatBuffer.Count;
        string[] args = (line ?? "").Trim().Split(' ');
        try {
            if (!RunHostCommand(args)) {
                if (Terminal.commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) {
                    command.RunAction(new Terminal.ConsoleEventArgs { Args = args, Context = Terminal });
                } else if (args[0].Length > 0) {
                    Terminal.AddString("Unknown command '" + args[0] + "'. Type help.");
                }
            }
        } catch (Exception error) {
            Terminal.AddString("Command failed: " + error.GetBaseException().Message);
        }
        return string.Join("\n", Terminal.m_chatBuffer.Skip(start));
    }

    private bool RunHostCommand(string[] args) {
        switch (args[0].ToLowerInvariant()) {
        case "help":
            Terminal.AddString("Host commands: help | objects | move <x> <z> | look <degrees> | net | spawn <prefab> | use <zdo id> [text | open/stack/takeall/close | ore] | hit <zdo id> [damage] [status] | quit");
            Terminal.AddString("Prefabs: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(prefab => prefab.name)));
            Terminal.AddString("Console commands: " + string.Join(", ", Terminal.commands.Keys.OrderBy(key => key)));
            return true;
        case "objects":
            ListObjects();
            return true;
        case "move":
            Move(args);
            return true;
        case "look":
            Look(args);
            return true;
        case "net":
            NetStats();
            return true;
        case "spawn":
            Spawn(args);
            return true;
        case "use":
            Use(args);
            return true;
        case "hit":
            Hit(args);
            return true;
        case "quit":
            QuitRequested = true;
            Terminal.AddString("Leaving.");
            return true;
        default:
            return false;
        }
    }

    // Every ZDO this peer knows around its own reference point and its peers' (8 zones each way).
    private void ListObjects() {
        var found = new List<ZDO>();
        var centers = new List<Vector3> { ZNet.instance.GetReferencePosition() };
        centers.AddRange(ZNet.instance.GetPeers().Select(peer => peer.GetRefPos()));
        foreach (var center in centers) {
            var near = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(8, 0, false), near);
            found.AddRange(near.Where(zdo => !found.Contains(zdo)));
        }
        Terminal.AddString(found.Count + " objects:");
        foreach (var zdo in found.OrderBy(zdo => zdo.m_uid.UserID).ThenBy(zdo => zdo.m_uid.ID)) {
            var position = zdo.GetPosition();
            string player = zdo.GetString(PlayerName);
            Terminal.AddString(zdo.m_uid + " " + PrefabName(zdo) + (player.Length > 0 ? " '" + player + "'" + Heading(zdo) : "")
                + string.Format(CultureInfo.InvariantCulture, " ({0:0.0}, {1:0.0}, {2:0.0})", position.x, position.y, position.z)
                + Shown(zdo) + Nameplate(zdo) + " owner=" + OwnerName(zdo.GetOwner()) + Category(zdo) + Text(zdo)
                + CharacterState(zdo));
        }
    }

    private static string PrefabName(ZDO zdo) {
        var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prefab ? prefab.name : "prefab#" + zdo.GetPrefab();
    }

    private string OwnerName(long owner) {
        if (owner == 0L) {
            return "none";
        }
        if (owner == ZDOMan.GetSessionID()) {
            return IsServer ? "server (this session)" : "me (" + name + ")";
        }
        var server = ZNet.instance.GetServerPeer();
        if (server != null && server.m_uid == owner) {
            return "server";
        }
        var peer = ZNet.instance.GetPeer(owner);
        return peer != null ? peer.m_socket.GetHostName() + " (" + owner + ")" : owner.ToString(CultureInfo.InvariantCulture);
    }

    private void Move(string[] args) {
        if (!player) {
            Terminal.AddString("There is no local player here (the dedicated server has none).");
            return;
        }
        if (args.Length != 3 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) {
            Terminal.AddString("Usage: move <x> <z>");
            return;
        }
        var position = new Vector3(x, player.transform.position.y, z);
        player.transform.position = position;
        player.GetComponent<ZNetView>().GetZDO().SetPosition(position);
        camera.transform.position = position;
        ZNet.instance.SetReferencePosition(position);
        Terminal.AddString(string.Format(CultureInfo.InvariantCulture, "Player at ({0:0.0}, {1:0.0}).", x, z));
    }

    // Places an instance of the prefab 2 m in front of the player (of the reference point on the server); this peer owns its new ZDO.
    // A building piece goes on top of the pieces there.
    private void Spawn(string[] args) {
        var template = args.Length == 2 ? ZNetScene.instance.m_prefabs.FirstOrDefault(prefab => string.Equals(prefab.name, args[1], StringComparison.OrdinalIgnoreCase)) : null;
        if (!template) {
            Terminal.AddString("Usage: spawn <prefab>; prefabs: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(prefab => prefab.name)));
            return;
        }
        var position = player ? player.transform.position + player.transform.forward * 2f : ZNet.instance.GetReferencePosition() + Vector3.forward * 2f;
        if (template.GetComponent<WearNTear>()) {
            position.y = PieceTop(position, template);
        }
        var instance = Object.Instantiate(template, position, Quaternion.identity);
        Terminal.AddString("Spawned " + template.name + " " + instance.GetComponent<ZNetView>().GetZDO().m_uid + ".");
    }

    // What a player's interact does with the object: ask a chest's owner to open it (or stack, take all) or close it, use a door,
    // write on a sign or portal, or, through UseObject, pick, pick up, tame or fill it.
    private void Use(string[] args) {
        ZDO zdo = args.Length >= 2 ? Find(args[1]) : null;
        if (zdo == null) {
            Terminal.AddString("Usage: use <zdo id> [text | open/stack/takeall/close | ore]; ids are listed by objects.");
            return;
        }
        var go = ZNetScene.instance.FindInstance(zdo.m_uid);
        if (!go) {
            Terminal.AddString(zdo.m_uid + " is not loaded here.");
            return;
        }
        var view = go.GetComponent<ZNetView>();
        if (go.GetComponent<Container>() && args.Length > 2 && args[2] == "close") {
            InventoryGui.instance.Hide();
            Terminal.AddString("Closed " + zdo.m_uid + ".");
        } else if (go.GetComponent<Container>()) {
            string request = args.Length > 2 && args[2] == "stack" ? "Stack" : args.Length > 2 && args[2] == "takeall" ? "TakeAll" : "Open";
            Terminal.AddString("Asked " + OwnerName(zdo.GetOwner()) + " to " + request.ToLowerInvariant() + " " + zdo.m_uid + ".");
            view.InvokeRPC(zdo.GetOwner(), "RPC_Request" + request, ZDOMan.GetSessionID());
        } else if (go.GetComponent<Door>()) {
            view.InvokeRPC(zdo.GetOwner(), "UseDoor", true);
            Terminal.AddString("Asked " + OwnerName(zdo.GetOwner()) + " to use door " + zdo.m_uid + ".");
        } else if (go.GetComponent<Sign>() || go.GetComponent<TeleportWorld>()) {
            WriteText(view, string.Join(" ", args.Skip(2)));
        } else if (!UseObject(go, zdo, args)) {
            Terminal.AddString("Nothing to use on " + PrefabName(zdo) + ".");
        }
    }

    private static ZDO Find(string id) {
        string[] parts = id.Split(':');
        if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint number)) {
            return null;
        }
        return ZDOMan.instance.GetZDO(new ZDOID(user, number));
    }

    // Valheim's list files: one entry a line, blank lines and // comments skipped.
    private static IEnumerable<string> ReadList(string path) {
        if (!File.Exists(path)) {
            return Array.Empty<string>();
        }
        return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("//")).ToArray();
    }

    // Leaves the session (a client disconnects from its server), destroys the world and unloads the plugins.
    public void Dispose() {
        if (disposed) {
            return;
        }
        disposed = true;
        if (ZNet.instance) {
            ZNet.instance.Shutdown();
        }
        EngineLoop.Shutdown();
        Chainloader.PluginInfos.Clear();
        ZNetView.m_forceDisableInit = false;
        Player.m_localPlayer = null;
        Application.isBatchMode = false;
    }
}
