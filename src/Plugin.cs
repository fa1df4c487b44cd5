/*
 * Binds the configuration, applies every Harmony patch in the assembly, builds the enemy prefab
 * and registers it with REPOLib as an enemy setup with its own rarity weight. Each frame, Update
 * runs a host-only bonus spawn roll for each generated level, a debug spawn key and the Lang tick.
 * The bonus spawn waits four seconds after generation and then retries once a second. Every path
 * that finishes marks the level as handled, so each level rolls only once. Two patches strip her
 * setup from the director's difficulty lists when the pool weight is zero and forward
 * impact-detector noises to BiblioAI, while Resource loads Unity resources and embedded bytes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib;
using REPOLib.Objects.Sdk;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Bibliothecaire
{
    // Bibliothécaire — a quiet librarian for REPO.
    // She listens to voice chat: talk quiet and she stays, speak loud and she warns you, speak loud again
    // within the warning window and she charges, slams a dictionary and locks your mouth.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin identity and as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "zenmelia.repo.bibliothecaire";
        public const string NAME = "Bibliothecaire";
        public const string VERSION = "1.0.4";

        /// <summary>
        /// Both statics are set at the very start of Awake, before anything else in the plugin can
        /// read them.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // ---- config ----
        internal static ConfigEntry<int> CfgPoolWeight, CfgSpawnChance, CfgDifficulty, CfgHealth, CfgGagDamage, CfgCartSlots;
        /// <summary>
        /// Like every entry here, these are bound in BindConfig before the patches are applied and
        /// before the prefab is built, so readers never see them unbound.
        /// </summary>
        internal static ConfigEntry<float> CfgHearingRange, CfgThresholdDb, CfgWarningWindow, CfgForgetTime, CfgMuteDuration, CfgTooBig, CfgCartShrink, CfgCartProtect, CfgPatrolSpeed, CfgChargeSpeed, CfgDazeDuration, CfgDistractRange, CfgDistractTime, CfgChargeDistractRange;
        internal static ConfigEntry<bool> CfgDebugSpawn, CfgGrabAnger, CfgFootsteps;
        internal static ConfigEntry<float> CfgAngrySpeed, CfgLoseSight, CfgLoseDistance, CfgAngryMaxTime;
        internal static ConfigEntry<float> CfgSprintRange, CfgLandRange;
        internal static ConfigEntry<int> CfgAngryHitDamage;
        internal static ConfigEntry<KeyCode> CfgDebugSpawnKey, CfgDebugShoutKey;

        // generated spawn points keep this far from players, so she never steps on your head
        internal const float MinPlayerDistance = 15f;

        /// <summary>
        /// Stays null if building the prefab throws in Awake; BonusSpawnTick, DebugKeyTick and
        /// DirectorExcludePatch all return early on null.
        /// </summary>
        internal static EnemySetup Setup;
        /// <summary>
        /// Built once in Awake and passed as the single spawn object of the EnemyContent in
        /// Register.
        /// </summary>
        internal static GameObject Prefab;

        private Harmony harmony;
        /// <summary>
        /// The LevelGenerator already processed, compared by reference, so a different generator
        /// instance starts a fresh roll.
        /// </summary>
        private LevelGenerator handledLevel;
        /// <summary>
        /// lastDebugSpawn starts at -10 so the first key press passes the 0.75 s debounce;
        /// levelReadyTime at -1 means the post-generation wait has not started; nextSpawnTry spaces
        /// retries one second apart.
        /// </summary>
        private float lastDebugSpawn = -10f, levelReadyTime = -1f, nextSpawnTry;
        /// <summary>
        /// Keeps the percentage roll to once per level even though the spawn point search may retry
        /// for many ticks.
        /// </summary>
        private bool rolled;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config must be bound first: Register reads CfgPoolWeight, and the patches read
            // config entries as soon as they fire.
            BindConfig();

            harmony = new Harmony(GUID);
            // Applies every HarmonyPatch class in this assembly, which includes
            // DirectorExcludePatch and NoisePatch below.
            harmony.PatchAll(typeof(Plugin).Assembly);

            // If Build throws, Register is skipped and Setup stays null, so the spawn ticks do
            // nothing instead of failing every frame.
            try
            {
                Prefab = PrefabBuilder.Build();
                Register();
                Log.LogInfo(NAME + " v" + VERSION + " loaded: enemy prefab built and registered with REPOLib.");
            }
            catch (Exception e)
            {
                Log.LogError("Failed to build/register the " + NAME + ": " + e);
            }
        }

        private void BindConfig()
        {
            // Compared with Random.Range(0, 100), which returns 0 to 99, in BonusSpawnTick: 0
            // never spawns a bonus copy, while 100 always passes the roll.
            CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
                new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.",
                    new AcceptableValueRange<int>(0, 100), Array.Empty<object>()));
            // Read only once, in Register, where it becomes the rarity chance; the zero case is
            // handled by DirectorExcludePatch.
            CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
                new ConfigDescription("Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
                    new AcceptableValueRange<int>(0, 300), Array.Empty<object>()));
            CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", 2,
                new ConfigDescription("Enemy tier (1-3): size of the orb it drops. Needs a restart.",
                    new AcceptableValueRange<int>(1, 3), Array.Empty<object>()));

            CfgHearingRange = Config.Bind("Hearing", "HearingRange", 20f,
                new ConfigDescription("Metres at which she hears voice chat, through walls.",
                    new AcceptableValueRange<float>(3f, 60f), Array.Empty<object>()));
            CfgThresholdDb = Config.Bind("Hearing", "ThresholdDb", 60f,
                new ConfigDescription("Loudness threshold. 60 dB = the level at which vanilla monsters start to hear a standing player (voice amplitude 0.025); every +6 dB doubles it. Whispering stays under ~50 dB.",
                    new AcceptableValueRange<float>(40f, 90f), Array.Empty<object>()));
            CfgWarningWindow = Config.Bind("Hearing", "WarningWindow", 10f,
                new ConfigDescription("Seconds after a 'Chhhut' during which speaking loud again makes her charge.",
                    new AcceptableValueRange<float>(1f, 60f), Array.Empty<object>()));
            // The default reuses the MinPlayerDistance constant, so it is 15 seconds.
            CfgForgetTime = Config.Bind("Hearing", "ForgetTime", MinPlayerDistance,
                new ConfigDescription("She drops her target if it has not spoken loud for this long.",
                    new AcceptableValueRange<float>(2f, 120f), Array.Empty<object>()));

            CfgHealth = Config.Bind("Combat", "Health", 120,
                new ConfigDescription("Hit points.", new AcceptableValueRange<int>(20, 2000), Array.Empty<object>()));
            CfgGagDamage = Config.Bind("Combat", "GagDamage", 40,
                new ConfigDescription("Damage of the gag (dictionary slam).", new AcceptableValueRange<int>(0, 100), Array.Empty<object>()));
            CfgMuteDuration = Config.Bind("Combat", "MuteDuration", 60f,
                new ConfigDescription("Seconds a gagged player stays mute for everyone.", new AcceptableValueRange<float>(0f, 300f), Array.Empty<object>()));
            CfgPatrolSpeed = Config.Bind("Combat", "PatrolSpeed", 1.8f,
                new ConfigDescription("Patrol speed (m/s).", new AcceptableValueRange<float>(0.5f, 6f), Array.Empty<object>()));
            CfgGrabAnger = Config.Bind("Combat", "GrabAnger", true,
                "Grabbing her with the beam: she breaks free, rushes the grabber (gag), then keeps hunting them until shaken off.");
            CfgAngrySpeed = Config.Bind("Combat", "AngrySpeed", 4f,
                new ConfigDescription("Chase speed after the first gag (m/s).", new AcceptableValueRange<float>(1f, 12f), Array.Empty<object>()));
            CfgAngryHitDamage = Config.Bind("Combat", "AngryHitDamage", 15,
                new ConfigDescription("Damage of each hit after the first gag during a chase (no extra mute).", new AcceptableValueRange<int>(0, 100), Array.Empty<object>()));
            CfgLoseSight = Config.Bind("Combat", "LoseSightTime", 5f,
                new ConfigDescription("She gives up the chase after this long without seeing the grabber (s)...", new AcceptableValueRange<float>(1f, 60f), Array.Empty<object>()));
            CfgLoseDistance = Config.Bind("Combat", "LoseDistance", 25f,
                new ConfigDescription("...or once the grabber is this far (m).", new AcceptableValueRange<float>(5f, 200f), Array.Empty<object>()));
            CfgAngryMaxTime = Config.Bind("Combat", "AngryMaxTime", 60f,
                new ConfigDescription("Safety limit of a chase (s).", new AcceptableValueRange<float>(5f, 600f), Array.Empty<object>()));
            CfgFootsteps = Config.Bind("Hearing", "Footsteps", true,
                "No running in the library: sprinting near her counts as 64 dB and landing a jump as 68 dB (walking and crouching stay silent).");
            CfgSprintRange = Config.Bind("Hearing", "SprintRange", 8f,
                new ConfigDescription("Range (m) at which she hears a player sprinting.", new AcceptableValueRange<float>(0f, 40f), Array.Empty<object>()));
            CfgLandRange = Config.Bind("Hearing", "JumpLandingRange", 10f,
                new ConfigDescription("Range (m) at which she hears a jump landing.", new AcceptableValueRange<float>(0f, 40f), Array.Empty<object>()));
            CfgChargeSpeed = Config.Bind("Combat", "ChargeSpeed", 7f,
                new ConfigDescription("Charge speed (m/s).", new AcceptableValueRange<float>(1f, 12f), Array.Empty<object>()));
            CfgDazeDuration = Config.Bind("Combat", "DazeDuration", 6f,
                new ConfigDescription("Seconds she is dazed when hit in the face (glasses knocked off).", new AcceptableValueRange<float>(0f, 30f), Array.Empty<object>()));

            // The default reuses MinPlayerDistance, giving 15 m.
            CfgDistractRange = Config.Bind("Distraction", "DistractionRange", MinPlayerDistance,
                new ConfigDescription("A noisy object falling within this range makes her go and tidy it.", new AcceptableValueRange<float>(1f, 50f), Array.Empty<object>()));
            CfgDistractTime = Config.Bind("Distraction", "IgnoreVoicesWhileTidying", 8f,
                new ConfigDescription("Seconds she ignores voices while tidying.", new AcceptableValueRange<float>(0f, 30f), Array.Empty<object>()));
            CfgChargeDistractRange = Config.Bind("Distraction", "ChargeDistractionRange", 8f,
                new ConfigDescription("A noisy object this close interrupts even a charge (0 = never).", new AcceptableValueRange<float>(0f, 30f), Array.Empty<object>()));
            CfgCartSlots = Config.Bind("Distraction", "CartCapacity", 5,
                new ConfigDescription("Objects she can keep on her cart (laid out by size, stacked when a row is full; the oldest is put down when full).", new AcceptableValueRange<int>(1, 8), Array.Empty<object>()));
            CfgCartShrink = Config.Bind("Distraction", "CartShrink", 0.8f,
                new ConfigDescription("Size of the objects while they are on her cart (0.8 = 80 %, i.e. 20 % smaller; 1 = no change). They get their size back as soon as they leave it.", new AcceptableValueRange<float>(0.5f, 1f), Array.Empty<object>()));
            CfgCartProtect = Config.Bind("Distraction", "ProtectAfterCart", 2f,
                new ConfigDescription("Seconds an object stays unbreakable after leaving her cart (taken back, put down when the cart is full, or dropped when she dies or disappears).", new AcceptableValueRange<float>(0f, 30f), Array.Empty<object>()));
            CfgTooBig = Config.Bind("Distraction", "MaxObjectSize", 1.1f,
                new ConfigDescription("Longest side (m) of an object that still fits on her cart (the second side must also be at most 0.75 m and the third at most 1 m). Bigger: she tries, gives up with a \"tss tss\" and leaves it.", new AcceptableValueRange<float>(0.3f, 5f), Array.Empty<object>()));
            // Lang receives the same config file to bind its own entries; its Tick runs from
            // Update.
            Lang.Bind(Config);

            // Off by default; DebugKeyTick returns at once while this is false.
            CfgDebugSpawn = Config.Bind("Debug", "EnableDebugKeys", false,
                "Host: spawn key brings/spawns her. Anyone: hold the shout key to count as speaking at 70 dB (to test without a microphone).");
            CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F12, "Debug spawn key.");
            CfgDebugShoutKey = Config.Bind("Debug", "ShoutKey", KeyCode.F9, "Hold to simulate a loud voice (70 dB).");
        }

        // ---------------------------------------------------------------- REPOLib registration
        private static void Register()
        {
            // DontUnloadUnusedAsset keeps these runtime-created ScriptableObjects from being freed
            // by an unused-asset sweep, since no scene asset refers to them.
            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = "Enemy - " + NAME;
            Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.status = EnemySetup.Status.Unlocked;
            Setup.spawnObjects = new System.Collections.Generic.List<PrefabRef>();
            Setup.levelsCompletedCondition = false;
            Setup.levelsCompletedMin = 0;
            Setup.levelsCompletedMax = 10;

            var rarity = ScriptableObject.CreateInstance<RarityPreset>();
            rarity.name = NAME + " Rarity";
            // Never below 1: a weight of 0 becomes a chance of 1 here, and 100 stays 100.
            rarity.chance = Mathf.Max(1f, CfgPoolWeight.Value);
            rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.rarityPreset = rarity;

            EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = NAME;
            content.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The private fields are set by reflection; if a field name is absent, GetField
            // returns null and SetValue throws, which Awake catches and logs.
            typeof(EnemyContent).GetField("_setup", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(content, Setup);
            typeof(EnemyContent).GetField("_spawnObjects", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(content, new System.Collections.Generic.List<GameObject> { Prefab });

            // Hands the content, with its setup and prefab, to REPOLib.
            REPOLib.Modules.Enemies.RegisterEnemy(content);
        }

        // ---------------------------------------------------------------- prefab holding
        internal static GameObject Holder
        {
            get
            {
                // Created lazily on first access, inactive, hidden and kept across scene loads, so
                // any object parented under it stays inactive in the hierarchy.
                if (holder == null)
                {
                    holder = new GameObject("BibliothecairePrefabHolder");
                    holder.SetActive(false);
                    holder.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }
        private static GameObject holder;

        // ---------------------------------------------------------------- spawning
        private void Update()
        {
            // Runs every frame on every client; each tick checks its own conditions, such as host
            // status or the debug flag.
            BonusSpawnTick();
            DebugKeyTick();
            Lang.Tick();
        }

        // The librarian lands in the level's normal monster draw; on top of it, a bonus copy
        // can be rolled once per level (BonusChance). Never if one exists already.
        private void BonusSpawnTick()
        {
            // Null when registration failed, so there is nothing to spawn.
            if (Setup == null) return;
            var level = LevelGenerator.Instance;
            // Resetting the ready time here means the four-second wait restarts for the next
            // generated level.
            if (level == null || !level.Generated) { levelReadyTime = -1f; return; }
            if (level == handledLevel) return;     // this level already rolled for her

            try
            {
                // Clients, and runs where RunIsLevel is false, just mark the level as handled so
                // these checks are not repeated every frame.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) { handledLevel = level; return; }

                // give the level a moment after generation, so the roll below can tell whether she was already drawn
                if (levelReadyTime < 0f) { levelReadyTime = Time.time; rolled = false; nextSpawnTry = 0f; return; }
                float age = Time.time - levelReadyTime;
                // Example: ready at 100 s, so ticks before 104 s return; at 104 s the code
                // continues and the next try is held until 105 s.
                if (age < 4f || Time.time < nextSpawnTry) return;
                nextSpawnTry = Time.time + 1f;

                // A copy already present, from the normal draw or an earlier spawn, ends the bonus
                // for this level.
                if (BiblioAI.Existing() != null) { handledLevel = level; return; }

                if (!rolled)
                {
                    rolled = true;
                    int roll = UnityEngine.Random.Range(0, 100);
                    // With BonusChance 30, rolls 0 to 29 go on to spawn and rolls 30 to 99 end the
                    // bonus for this level.
                    if (roll >= CfgSpawnChance.Value)
                    { handledLevel = level; Log.LogInfo("[" + NAME + "] Not in this level (roll " + roll + " >= " + CfgSpawnChance.Value + ")."); return; }
                }

                // A zero origin turns off the distance filter in TryQuietPoint, so the 0 and 999
                // bounds have no effect here.
                if (!TryQuietPoint(Vector3.zero, 0f, 999f, out var pos))
                {
                    // At one try a second, this gives the path point list until 29 s after the
                    // ready time to fill; after that the level is given up.
                    if (age < 29f) return;               // the point list fills up a little while after generation
                    handledLevel = level; return;
                }

                handledLevel = level;
                // Set five seconds ahead just before spawning, the same way the debug key does.
                BiblioAI.SkipTeleportUntil = Time.time + 5f;     // stay where she was spawned
                // Spawned facing a random horizontal direction.
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
                Log.LogInfo("[" + NAME + "] Level " + NAME + " spawned at " + pos + ".");
            }
            catch (Exception e) { handledLevel = level; Log.LogError("[" + NAME + "] Level spawn failed: " + e); }
        }

        // a living path point in [minD, maxD] of 'from', away from players when possible
        internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
        {
            // pos is zero whenever the method returns false.
            pos = Vector3.zero;
            var pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (pts == null || pts.Count == 0) return false;
            var players = SemiFunc.PlayerGetList();
            // Draws 60 random samples, with repeats possible; null and truck points are skipped,
            // and the range filter applies only when 'from' is not zero.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                var pp = pts[UnityEngine.Random.Range(0, pts.Count)];
                if (pp == null || pp.Truck) continue;
                var p = pp.transform.position;
                if (from != Vector3.zero)
                {
                    float d = Vector3.Distance(from, p);
                    if (d < minD || d > maxD) continue;
                }
                bool ok = true;
                if (players != null)
                    foreach (var pl in players)
                        if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < MinPlayerDistance) { ok = false; break; }
                // From attempt 45 onwards, the player check no longer blocks, so attempts 45 to 59
                // take the first point that passes the earlier filters.
                if (ok || attempt >= 45)
                { pos = p + Vector3.up * 0.1f; return true; }
            }
            // Reached only when all 60 samples were null, truck points or out of range.
            return false;
        }

        private void DebugKeyTick()
        {
            if (!CfgDebugSpawn.Value || Setup == null) return;
            if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
            // Uses unscaled time so the 0.75 s debounce is not affected by the time scale.
            if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
            lastDebugSpawn = Time.unscaledTime;

            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the " + NAME + "."); return; }
                if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }

                var t = PlayerAvatar.instance.transform;
                // Flattens the view direction to the horizontal; when looking straight up or down,
                // the projection is near zero and the spawn lands almost at the player.
                var fwd = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                // Example: a player at the origin facing +Z gives (0, 0.2, 4).
                var pos = t.position + fwd * 4f + Vector3.up * 0.2f;

                var existing = BiblioAI.Existing();
                // An existing librarian is moved with DebugBring rather than adding a second copy.
                if (existing != null) { existing.DebugBring(pos); Log.LogInfo("[Debug] " + NAME + " brought to " + pos + "."); return; }

                BiblioAI.SkipTeleportUntil = Time.time + 5f;
                // Looking along -fwd turns her to face the player.
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-fwd), false);
                // Marking this level as handled stops the bonus roll from adding another copy
                // afterwards.
                handledLevel = LevelGenerator.Instance;
                Log.LogInfo("[Debug] " + NAME + " spawned at " + pos + ".");
            }
            catch (Exception e) { Log.LogError("[Debug] Spawn failed: " + e); }
        }

    }

    // ====================================================================================
    // Keep her out of the game's regular monster picks when her weight is zero.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class DirectorExcludePatch
    {
        static void Prefix(EnemyDirector __instance)
        {
            // Acts only at weight 0; the config range allows nothing below that.
            if (Plugin.CfgPoolWeight.Value > 0) return;
            if (Plugin.Setup == null) return;
            // Removes matching entries from all three difficulty lists before the director sets up
            // its picks.
            int removed = Strip(__instance.enemiesDifficulty1) + Strip(__instance.enemiesDifficulty2) + Strip(__instance.enemiesDifficulty3);
            if (removed > 0) Plugin.Log.LogInfo("[" + Plugin.NAME + "] Removed from the regular monster picks (spawns as one extra per level).");
        }
        static int Strip(System.Collections.Generic.List<EnemySetup> list)
        {
            if (list == null) return 0;
            // Matches by reference or by the name given in Register, so a different EnemySetup
            // object with that name is removed too.
            return list.RemoveAll(s => s == Plugin.Setup || (s != null && s.name == "Enemy - " + Plugin.NAME));
        }
    }

    // ====================================================================================
    // Every in-game noise reported by PhysGrabObjectImpactDetector.EnemyInvestigate is passed on to the librarian.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "EnemyInvestigate", new Type[] { typeof(float), typeof(Vector3) })]
    internal static class NoisePatch
    {
        static void Postfix(PhysGrabObjectImpactDetector __instance, float radius, Vector3 position)
        {
            // Exceptions are logged at debug level and not rethrown, so a failure in the
            // librarian's noise handling never escapes into the game's impact detector.
            try { BiblioAI.Noise(__instance, radius, position); }
            catch (Exception e) { Plugin.Log.LogDebug("Noise hook: " + e.Message); }
        }
    }

    // ====================================================================================
    internal static class Resource
    {
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            T o = UnityEngine.Resources.Load<T>(path);
            // Falls back to the lower-case path when the exact path loads nothing; the result is
            // null if neither loads.
            if (o == null) o = UnityEngine.Resources.Load<T>(path.ToLowerInvariant());
            return o;
        }
        public static byte[] Embedded(string name)
        {
            // The name must be the full manifest resource name; a missing resource throws
            // FileNotFoundException.
            using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
                // Copies the whole stream into memory and returns its bytes.
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }
    }
}
