// Stand-in for the game itself (global namespace): its managers, the level with its path points and players,
// the spawning of the monster draw, the vanilla prefabs that Resources serves, and the SemiFunc helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
}

public class RoundDirector : MonoBehaviour { public static RoundDirector instance; public bool allExtractionPointsCompleted; }
public class GameManager : MonoBehaviour { public static bool Multiplayer() => Game.Multiplayer; }
public class GameDirector : MonoBehaviour { public static GameDirector instance; public CameraShake CameraShake; }
public class CameraShake : MonoBehaviour
{
    /// <summary>
    /// In this stub the shake only prints the strength and position, and distanceMin, distanceMax
    /// and time are ignored; the game shakes the camera.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        Console.WriteLine($"[Camera] shake {strength} at {position}");
}

// The game: its managers, the level and the players.
public static class Game
{
    public static bool Multiplayer;
    public static GameObject LevelRoot;
    public static readonly List<PlayerAvatar> Players = new();
    static GameObject resourcesRoot;

    internal static void Reset()
    {
        Multiplayer = false; LevelRoot = null; resourcesRoot = null; Players.Clear();
        PlayerAvatar.instance = null; PlayerVoiceChat.instance = null; PlayerController.instance = null; PlayerCollisionGrounded.instance = null;
        LevelGenerator.Instance = null; EnemyDirector.instance = null; GameDirector.instance = null; RoundDirector.instance = null;
        PhotonNetwork.OfflineMode = true;
        NavMesh.Floors.Clear();
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = null;
    }

    // The game starts: its managers are made, then BepInEx loads the plug-ins of the assemblies.
    public static void Start(string gameFolder, params Assembly[] plugins)
    {
        BepInEx.Paths.GameRootPath = gameFolder;
        var managers = new GameObject("Game Managers");
        var director = managers.AddComponent<EnemyDirector>();
        foreach (var (tier, names) in new[] { (director.enemiesDifficulty1, new[] { "Bang", "Bowtie" }), (director.enemiesDifficulty2, new[] { "Hunter", "Beamer" }), (director.enemiesDifficulty3, new[] { "Slow Walker" }) })
            foreach (var n in names)
            {
                var setup = ScriptableObject.CreateInstance<EnemySetup>();
                setup.name = "Enemy - " + n;
                setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
                setup.spawnObjects.Add(new PrefabRef { PrefabName = "Enemy - " + n, ResourcePath = "Enemies/Enemy - " + n, Prefab = Resources.Load<GameObject>("Enemies/Enemy - " + n) });
                tier.Add(setup);
            }
        managers.AddComponent<GameDirector>().CameraShake = managers.AddComponent<CameraShake>();
        GameDirector.instance = managers.GetComponent<GameDirector>();
        RoundDirector.instance = managers.AddComponent<RoundDirector>();
        BepInEx.Bootstrap.Chainloader.Start(plugins);
    }

    // A new level: path points every 5 m on the floors (the one at 0 0 a truck point), the players, the monster draw.
    public static void NewLevel(IEnumerable<(string name, float x, float z)> remotePlayers)
    {
        if (LevelRoot)
        {
            // the old level is unloaded for a frame before the new one is generated
            UnityEngine.Object.DestroyImmediate(LevelRoot);
            LevelGenerator.Instance = null;
            World.Frame();
        }
        Players.Clear();
        if (NavMesh.Floors.Count == 0) NavMesh.Floors.Add(new NavMesh.Floor { x1 = -30, z1 = -30, x2 = 30, z2 = 30 });
        LevelRoot = new GameObject("Level");
        var level = LevelRoot.AddComponent<LevelGenerator>();
        LevelGenerator.Instance = level;
        foreach (var f in NavMesh.Floors)
            for (float x = MathF.Ceiling(f.x1 / 5f) * 5f; x <= f.x2; x += 5f)
                for (float z = MathF.Ceiling(f.z1 / 5f) * 5f; z <= f.z2; z += 5f)
                {
                    var p = new GameObject("Level Path Point");
                    p.transform.SetParent(LevelRoot.transform, false);
                    p.transform.position = new Vector3(x, f.y, z);
                    var lp = p.AddComponent<LevelPoint>();
                    lp.Truck = x == 0 && z == 0;
                    level.LevelPathPoints.Add(lp);
                }
        AddPlayer("Host", 0, 0, true);
        foreach (var (n, x, z) in remotePlayers) AddPlayer(n, x, z, false);
        level.Generated = true;
        Console.WriteLine($"[Game] Level generated: {level.LevelPathPoints.Count} path points, {Players.Count} players");
        EnemyDirector.instance.AmountSetup();
        foreach (var setup in EnemyDirector.instance.enemyList)
        {
            var pts = level.LevelPathPoints.Where(p => !p.Truck).ToList();
            if (pts.Count > 0) SpawnSetup(setup, pts[UnityEngine.Random.Range(0, pts.Count)].transform.position, Quaternion.identity, false);
        }
    }

    static void AddPlayer(string name, float x, float z, bool local)
    {
        var go = new GameObject("Player " + name);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.SetParent(LevelRoot.transform, false);
        go.transform.position = new Vector3(x, NavMesh.FloorUnder(new Vector3(x, 100f, z)), z);
        var a = go.AddComponent<PlayerAvatar>();
        a.playerName = name; a.isLocal = local;
        a.photonView = go.AddComponent<PhotonView>();
        a.photonView.Owner = local ? PhotonNetwork.LocalPlayer : new Player { NickName = name, ActorNumber = Players.Count + 1 };
        a.voiceChat = go.AddComponent<PlayerVoiceChat>(); a.voiceChat.playerAvatar = a;
        a.playerHealth = go.AddComponent<PlayerHealth>(); a.playerHealth.playerAvatar = a;
        a.physGrabber = go.AddComponent<PhysGrabber>(); a.physGrabber.playerAvatar = a;
        var head = new GameObject("Head"); head.transform.SetParent(go.transform, false); head.transform.localPosition = new Vector3(0, 1.5f, 0);
        var jaw = new GameObject("Jaw Top"); jaw.transform.SetParent(head.transform, false);
        a.playerAvatarVisuals = head.AddComponent<PlayerAvatarVisuals>();
        a.playerAvatarVisuals.attachPointJawTop = jaw.transform; a.playerAvatarVisuals.headLookAtTransform = head.transform;
        if (local)
        {
            PlayerAvatar.instance = a; PlayerVoiceChat.instance = a.voiceChat;
            PlayerController.instance = go.AddComponent<PlayerController>();
            PlayerCollisionGrounded.instance = go.AddComponent<PlayerCollisionGrounded>();
        }
        Players.Add(a);
    }

    // Instantiates the setup's spawn objects there and spawns them.
    public static List<EnemyParent> SpawnSetup(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned)
    {
        var spawned = new List<EnemyParent>();
        foreach (var r in setup.spawnObjects)
        {
            var go = UnityEngine.Object.Instantiate(r.Prefab, position, rotation);
            if (LevelRoot) go.transform.SetParent(LevelRoot.transform, true);
            var parent = go.GetComponent<EnemyParent>();
            Console.WriteLine($"[Game] {r.PrefabName} spawned at {position}");
            if (!parent) continue;
            if (spawnDespawned) parent.DespawnedTimerSet(UnityEngine.Random.Range(parent.DespawnedTimeMin, parent.DespawnedTimeMax), false);
            else parent.Spawn();
            spawned.Add(parent);
        }
        return spawned;
    }

    // A valuable of that box size and mass, 1 m above the floor there.
    public static PhysGrabObject DropItem(string name, float x, float z, Vector3 size, float mass)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.SetParent(LevelRoot.transform, false);
        go.transform.position = new Vector3(x, NavMesh.FloorUnder(new Vector3(x, 100f, z)) + 1f + size.y / 2f, z);
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhotonView>();
        var o = go.AddComponent<PhysGrabObject>();
        go.AddComponent<ValuableObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        return o;
    }

    static GameObject Prefab(string path, params Type[] components)
    {
        resourcesRoot ??= MakeRoot();
        var go = new GameObject(path.Split('/').Last());
        go.transform.SetParent(resourcesRoot.transform, false);
        foreach (var t in components) go.AddComponent(t);
        Resources.prefabs[path] = go;
        return go;
    }

    static GameObject MakeRoot() { var r = new GameObject("Resources"); r.SetActive(false); return r; }

    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static Sound Borrowed(string clip) => new() { Sounds = new[] { AudioClip.Create(clip, 100, 1, 44100, false) } };

    // The vanilla prefabs that Resources serves, under an inactive root.
    internal static void BuildPrefabs()
    {
        var thrower = Prefab("Enemies/Enemy - Valuable Thrower", typeof(EnemyParent), typeof(PhotonView));
        var enable = Child(thrower, "Enable");
        enable.SetActive(false);
        var parent = thrower.GetComponent<EnemyParent>();
        parent.EnableObject = enable; parent.enemyName = "Valuable Thrower";
        Child(enable, "Controller", typeof(Enemy), typeof(EnemyValuableThrower), typeof(EnemyHealth), typeof(PhotonView), typeof(EnemyStateSpawn), typeof(EnemyStateStunned), typeof(EnemyNavMeshAgent));
        var body = Child(enable, "Rigidbody", typeof(EnemyRigidbody), typeof(Rigidbody), typeof(PhotonView), typeof(PhysGrabObject));
        body.transform.localPosition = Vector3.up * EnemyRigidbody.Height;
        var collider = Child(body, "Collider", typeof(CapsuleCollider));
        collider.layer = LayerMask.NameToLayer("Enemy");
        collider.transform.localScale = new Vector3(0.6f, 0.4f, 0.6f);
        var visuals = Child(enable, "Visuals", typeof(EnemyValuableThrowerAnim), typeof(Animator));
        visuals.GetComponent<EnemyValuableThrowerAnim>().pickupIntroSound = Borrowed("Valuable Thrower Pickup Intro");
        Child(visuals, "Vision Transform");
        Child(visuals, "Mesh", typeof(MeshFilter), typeof(MeshRenderer));
        Child(thrower, "Particles", typeof(ParticleSystem));
        Child(thrower, "Plane", typeof(MeshFilter), typeof(MeshRenderer));

        Child(Prefab("Enemies/Enemy - Hunter"), "Visuals", typeof(EnemyHunterAnim)).GetComponent<EnemyHunterAnim>()
            .Set(a => { a.soundFootstepShort = Borrowed("Hunter Footstep Short"); a.soundReload01 = Borrowed("Hunter Reload 01"); });
        Child(Prefab("Enemies/Enemy - Slow Walker"), "Visuals", typeof(EnemySlowWalkerAnim)).GetComponent<EnemySlowWalkerAnim>()
            .Set(a => { a.sfxAttackImpact = Borrowed("Slow Walker Attack Impact"); a.sfxSwingShort = Borrowed("Slow Walker Swing Short"); });
        Child(Prefab("Enemies/Enemy - Beamer"), "Visuals", typeof(EnemyBeamerAnim)).GetComponent<EnemyBeamerAnim>()
            .Set(a => { a.soundStunIntro = Borrowed("Beamer Stun Intro"); a.soundStunOutro = Borrowed("Beamer Stun Outro"); });
        Child(Prefab("Enemies/Enemy - Bang"), "Visuals", typeof(EnemyBangAnim)).GetComponent<EnemyBangAnim>()
            .Set(a => { a.soundImpactLight = Borrowed("Bang Impact Light"); a.soundDeathSFX = Borrowed("Bang Death"); });
        Child(Prefab("Enemies/Enemy - Bowtie"), "Visuals", typeof(EnemyBowtieAnim)).GetComponent<EnemyBowtieAnim>()
            .Set(a => a.despawnSparkSound = Borrowed("Bowtie Despawn Spark"));
        var vase = Child(Prefab("Valuables/03 Medium/Valuable Manor Vase"), "Mesh", typeof(MeshFilter), typeof(MeshRenderer));
        vase.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Valuable Manor Vase" };
    }

    static void Set<T>(this T o, Action<T> a) => a(o);
}

public static class SemiFunc
{
    static bool Valid(PlayerAvatar p) => p && !p.isDisabled && !p.deadSet;
    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient || !Game.Multiplayer;
    public static bool IsMultiplayer() => Game.Multiplayer;
    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static List<PlayerAvatar> PlayerGetList() => Game.Players.Where(p => p).ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) => Game.Players.FirstOrDefault(p => p && p.photonView.Owner == player);
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !Game.Multiplayer || info.Sender == null || info.Sender.IsMasterClient;
    public static int EnemyGetIndex(Enemy enemy) => UnityEngine.Object.FindObjectsOfType<Enemy>().ToList().IndexOf(enemy);
    /// <summary>
    /// In this stub the message is only printed to the console, and the colours and time are
    /// ignored; the game shows the text on the player's screen.
    /// </summary>
    public static void UIFocusText(string message, Color color, Color flashColor, float time) => Console.WriteLine("[UI] " + message);

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position) =>
        Game.Players.Where(p => Valid(p) && Vector3.Distance(p.transform.position, position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();

    // The level's path points whose nearest player is between min and max metres away.
    public static List<LevelPoint> LevelPointsGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
    {
        if (!LevelGenerator.Instance) return new List<LevelPoint>();
        return LevelGenerator.Instance.LevelPathPoints.Where(lp =>
        {
            float d = Game.Players.Where(Valid).Select(p => Vector3.Distance(p.transform.position, lp.transform.position)).DefaultIfEmpty(999f).Min();
            return d >= minDistance && d <= maxDistance;
        }).ToList();
    }

    // Places the enemy at a path point away from the players.
    public static bool EnemySpawn(Enemy enemy)
    {
        var pts = LevelPointsGetPlayerDistance(enemy.transform.position, 10f, 999f).Where(p => !p.Truck).ToList();
        if (pts.Count == 0) return false;
        enemy.EnemyTeleported(pts[UnityEngine.Random.Range(0, pts.Count)].transform.position);
        return true;
    }
}
