/*
 * Sets up the Huissier enemy as a BepInEx plugin. Awake binds every config entry, applies all
 * Harmony patches in the assembly, then builds the enemy prefab and registers it with REPOLib; a
 * failure in the build or register step is logged rather than thrown. Each frame, Update drives an
 * optional bonus spawn per level, a host-only debug spawn key and the language helper. The static
 * Setup and Prefab made here are shared with the spawn code and with DirectorExcludePatch, which
 * removes the enemy from the director's regular lists when its pool weight is 0.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib;
using REPOLib.Objects.Sdk;
using System.Reflection;
using UnityEngine;

namespace Huissier
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "example.repo.huissier";
        public const string NAME = "Huissier";
        public const string VERSION = "1.1.1";

        /// <summary>
        /// Static handles set in Awake, so other classes can reach the plugin and its logger
        /// without holding a reference.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // ---------------------------------------------------------------
        // Config
        // ---------------------------------------------------------------
        internal static ConfigEntry<int> CfgPoolWeight;
        internal static ConfigEntry<int> CfgSpawnChance;
        internal static ConfigEntry<int> CfgDifficulty;
        internal static ConfigEntry<int> CfgHealth, CfgCounterDamage, CfgValueLoss;
        internal static ConfigEntry<float> CfgWalkSpeed, CfgGazeRange, CfgGazeTime, CfgMassMultiplier, CfgTearShake;
        internal static ConfigEntry<float> CfgFineSpeed, CfgFineDuration;
        internal static ConfigEntry<float> CfgStunDuration, CfgStunMass, CfgStunSpeed;
        internal static ConfigEntry<bool> CfgSeizeBag, CfgDebugSpawn;
        internal static ConfigEntry<bool> CfgGrabAnger;
        internal static ConfigEntry<float> CfgAngrySpeed, CfgAngryTime, CfgLoseSight, CfgLoseDistance, CfgAngryHitCooldown;
        internal static ConfigEntry<int> CfgGrabDamage;
        internal static ConfigEntry<bool> CfgTug;
        internal static ConfigEntry<float> CfgAppeal, CfgTugTime, CfgTugStun;
        internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;

        // Minimum distance between the Huissier and every player when it spawns.
        internal const float MinPlayerDistance = 15f;

        private Harmony harmony;

        // ---------------------------------------------------------------
        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config is bound first because Register reads CfgPoolWeight once while building the
            // rarity, and the director prefix reads it whenever it runs.
            BindConfig();

            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Plugin).Assembly);

            try
            {
                // The prefab must exist before Register, which puts this reference into the
                // content's spawn object list.
                Prefab = PrefabBuilder.Build();
                Register();
                Log.LogInfo($"{NAME} v{VERSION} loaded: enemy prefab built and registered with REPOLib." +
                    (IRSBridge.Available ? " IRS detected: bags can be seized." : ""));
            }
            catch (System.Exception e)
            {
                Log.LogError("Failed to build/register the Huissier: " + e);
            }
        }

        private void BindConfig()
        {
            // Compared against an integer roll of 0 to 99 in BonusSpawnTick, so 0 never adds a
            // copy and 100 always does when the regular draw did not pick it.
            CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
                new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.", new AcceptableValueRange<int>(0, 100)));
            // Read once at registration into the rarity chance. At 0 the chance is clamped to 1,
            // and DirectorExcludePatch removes the entry instead.
            CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
                new ConfigDescription("Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.", new AcceptableValueRange<int>(0, 300)));
            CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", 2,
                new ConfigDescription("Enemy tier (1-3): size of the orb it drops. Needs a restart.", new AcceptableValueRange<int>(1, 3)));

            CfgHealth = Config.Bind("Combat", "Health", 250, new ConfigDescription("Hit points.", new AcceptableValueRange<int>(20, 2000)));
            CfgGrabAnger = Config.Bind("Combat", "GrabAnger", true,
                "Grabbing him with the beam makes him angry: he breaks free and hunts the grabber, swinging his briefcase, until shaken off.");
            CfgAngrySpeed = Config.Bind("Combat", "AngrySpeed", 4.5f, new ConfigDescription("Speed while angry (m/s): the only time he hurries.", new AcceptableValueRange<float>(1f, 10f)));
            CfgLoseSight = Config.Bind("Combat", "LoseSightTime", 5f, new ConfigDescription("He gives up the chase after this long without seeing the grabber (s)...", new AcceptableValueRange<float>(1f, 60f)));
            CfgLoseDistance = Config.Bind("Combat", "LoseDistance", 25f, new ConfigDescription("...or once the grabber is this far (m).", new AcceptableValueRange<float>(5f, 200f)));
            CfgAngryTime = Config.Bind("Combat", "AngryMaxTime", 60f, new ConfigDescription("Safety limit of a chase (s).", new AcceptableValueRange<float>(5f, 600f)));
            CfgAngryHitCooldown = Config.Bind("Combat", "AngryHitCooldown", 1.5f, new ConfigDescription("Seconds between two briefcase hits during a chase.", new AcceptableValueRange<float>(0.3f, 10f)));
            CfgGrabDamage = Config.Bind("Combat", "GrabDamage", 25, new ConfigDescription("Briefcase hit on whoever grabbed him.", new AcceptableValueRange<int>(0, 100)));
            CfgCounterDamage = Config.Bind("Combat", "CounterDamage", 15, new ConfigDescription("Damage of the briefcase swing when it is attacked from the front (it never attacks otherwise).", new AcceptableValueRange<int>(0, 100)));
            CfgFineSpeed = Config.Bind("Combat", "FineSpeed", 0.6f, new ConfigDescription("Speed multiplier of the 'fine' given with the briefcase swing.", new AcceptableValueRange<float>(0.1f, 1f)));
            CfgFineDuration = Config.Bind("Combat", "FineDuration", 4f, new ConfigDescription("Seconds the fine slows you.", new AcceptableValueRange<float>(0f, 30f)));
            CfgStunDuration = Config.Bind("Combat", "StunDuration", 6f, new ConfigDescription("Seconds it stays stunned when hit by a heavy thrown object.", new AcceptableValueRange<float>(0.5f, 30f)));
            CfgStunMass = Config.Bind("Combat", "StunMinMass", 3f, new ConfigDescription("Minimum mass (kg) of a thrown object to stun it (vanilla: light 0.5, medium 1.5, heavy 4, very heavy 8).", new AcceptableValueRange<float>(0.1f, 20f)));
            CfgStunSpeed = Config.Bind("Combat", "StunMinSpeed", 4f, new ConfigDescription("Minimum impact speed (m/s) of that object.", new AcceptableValueRange<float>(0.5f, 30f)));

            CfgWalkSpeed = Config.Bind("Seizure", "WalkSpeed", 2.2f, new ConfigDescription("Walking speed in m/s (it never runs).", new AcceptableValueRange<float>(0.5f, 6f)));
            CfgGazeRange = Config.Bind("Seizure", "GazeRange", 3f, new ConfigDescription("Distance (m) at which it inspects a player carrying loot.", new AcceptableValueRange<float>(1f, 10f)));
            CfgGazeTime = Config.Bind("Seizure", "GazeTime", 3f, new ConfigDescription("Seconds of inspection (in range and in sight) before it stamps what you carry.", new AcceptableValueRange<float>(0.5f, 15f)));
            CfgValueLoss = Config.Bind("Seizure", "ValueLoss", 40, new ConfigDescription("Value lost (%) by a seized object.", new AcceptableValueRange<int>(0, 95)));
            CfgMassMultiplier = Config.Bind("Seizure", "MassMultiplier", 2f, new ConfigDescription("Mass multiplier of a seized object.", new AcceptableValueRange<float>(1f, 5f)));
            CfgTearShake = Config.Bind("Seizure", "TearShakeSeconds", 2f, new ConfigDescription("Seconds of vigorous shaking to tear the seal off (0 = seals cannot be torn). Paused while the Huissier watches the item (within 6 m, in front of it).", new AcceptableValueRange<float>(0f, 10f)));
            CfgAppeal = Config.Bind("Seizure", "AppealTime", 25f, new ConfigDescription("Appeal: an item taken back from its archives, or won in a tug of war, is left alone this long (s). 0 = off.", new AcceptableValueRange<float>(0f, 300f)));
            CfgTug = Config.Bind("Seizure", "TugOfWar", true, "A sealed item in someone's hands is not confiscated at once: he grips it and pulls, its holders pull back (each teammate holding it with the beam pulls too). Off = taken at once, as before.");
            CfgTugTime = Config.Bind("Seizure", "TugTime", 3f, new ConfigDescription("Length of a tug of war (s). Solo, back away from him to win; two holders win by holding on.", new AcceptableValueRange<float>(0.5f, 15f)));
            CfgTugStun = Config.Bind("Seizure", "TugStun", 3f, new ConfigDescription("Losing a tug of war leaves him staggering this long (s).", new AcceptableValueRange<float>(0f, 20f)));
            CfgSeizeBag = Config.Bind("Seizure", "SeizeIRSBag", true, "With InternalRevenueStorage: if you have stored items, it seizes the whole bag.");

            Lang.Bind(Config);

            CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false, "Host only: press the key below during a level to bring the level's Huissier 3 m in front of you (spawns it if the level has none).");
            CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F11, "Debug spawn key.");
        }

        // ---------------------------------------------------------------
        internal static EnemySetup Setup;
        internal static GameObject Prefab;
        private static GameObject holder;

        private static void Register()
        {
            // Builds the setup, rarity and content assets in code. DontUnloadUnusedAsset keeps
            // these runtime-made assets from being unloaded while no scene references them.
            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = "Enemy - Huissier";
            Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.status = EnemySetup.Status.Published;
            Setup.spawnObjects = new System.Collections.Generic.List<PrefabRef>();
            Setup.levelsCompletedCondition = false;
            Setup.levelsCompletedMin = 0;
            Setup.levelsCompletedMax = 10;

            var rarity = ScriptableObject.CreateInstance<RarityPreset>();
            rarity.name = "Huissier Rarity";
            // Clamped to at least 1, so pool weights of 0, 1 and 150 give chances of 1, 1 and 150;
            // the weight-0 case is handled by DirectorExcludePatch.
            rarity.chance = Mathf.Max(1f, CfgPoolWeight.Value);
            rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.rarityPreset = rarity;

            var content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = NAME;
            content.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // EnemyContent keeps its setup and spawn objects in private fields, so they are
            // written through Harmony's reflection helpers by field name.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new System.Collections.Generic.List<GameObject> { Prefab });

            REPOLib.Modules.Enemies.RegisterEnemy(content);
        }

        /// <summary>
        /// Created lazily on first read and kept across scene loads. Because it is inactive,
        /// anything parented under it stays inactive in the hierarchy, and HideAndDontSave keeps it
        /// out of the hierarchy view and out of saved scenes.
        /// </summary>
        internal static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("HuissierPrefabHolder");
                    holder.SetActive(false);
                    holder.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }

        // ---------------------------------------------------------------
        // Optional extra copy, on top of the game's own monster draw.
        // Host only, once the level is generated and a little settled.
        // ---------------------------------------------------------------
        void Update()
        {
            BonusSpawnTick();
            DebugKeyTick();
            Lang.Tick();
        }

        /// <summary>
        /// Per-level state for the bonus spawn. handledLevel is the level whose outcome is final,
        /// and levelReadyTime is when the level was first seen as generated (-1 while waiting).
        /// nextSpawnTry throttles attempts, and rolled keeps the chance roll from repeating while
        /// spawn points are retried.
        /// </summary>
        private LevelGenerator handledLevel;
        private float levelReadyTime = -1f;
        private float nextSpawnTry;
        private bool rolled;

        private void BonusSpawnTick()
        {
            // Nothing runs until Register has created Setup, so a failed registration also
            // disables bonus spawns.
            if (Setup == null) return;
            var level = LevelGenerator.Instance;
            // Any frame without a generated level resets the clock, so the 4-second wait restarts
            // for each new level.
            if (level == null || !level.Generated) { levelReadyTime = -1f; return; }
            if (level == handledLevel) return;

            try
            {
                if (!(SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel()))
                {
                    // Non-host peers finalize the level at once without rolling, so only the host
                    // decides.
                    handledLevel = level; // other peers react when the host spawns it
                    return;
                }

                // The first ready frame only starts the clock and clears the roll and the
                // throttle; nothing is decided on it.
                if (levelReadyTime < 0f) { levelReadyTime = Time.time; rolled = false; nextSpawnTry = 0f; return; }
                float age = Time.time - levelReadyTime;
                if (age < 4f || Time.time < nextSpawnTry) return; // let the game run its own monster draw first

                // From here the checks repeat at most once a second. With the first try at about
                // age 4 and the give-up at age 29, a level without a far enough point gets about
                // 26 searches before it is skipped.
                nextSpawnTry = Time.time + 1f;

                // If the normal draw picked it, the copy is skipped for this level.
                if (HuissierAI.Existing() != null)
                {
                    handledLevel = level;
                    return;
                }

                Vector3 pos;
                if (!rolled)
                {
                    rolled = true;
                    // The integer Random.Range excludes its upper bound, giving 0 to 99. A chance
                    // of 25 spawns on rolls 0 to 24, which is 25 percent.
                    int roll = UnityEngine.Random.Range(0, 100);
                    if (roll >= CfgSpawnChance.Value)
                    {
                        handledLevel = level;
                        Log.LogInfo($"[Huissier] No Huissier in this level (roll {roll} >= {CfgSpawnChance.Value}).");
                        return;
                    }
                }

                if (!TryFarLevelPoint(out pos))
                {
                    // Before age 29 a failed search just waits for the next one-second retry, and
                    // the roll already made is kept.
                    if (age < 29f) return;
                    handledLevel = level;
                    Log.LogWarning("[Huissier] No spawn spot, skipped.");
                    return;
                }

                // The level is finalized before the spawn call, so later frames never spawn a
                // second copy.
                handledLevel = level;
                HuissierAI.SkipTeleportUntil = Time.time + 5f; // REPOLib force-spawn teleports to its own points
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
                Log.LogInfo($"[Huissier] Level Huissier spawned at {pos}.");
            }
            catch (System.Exception e)
            {
                // An exception finalizes the level too, so a failing spawn is not retried every
                // frame.
                handledLevel = level;
                Log.LogError("[Huissier] Level spawn failed: " + e);
            }
        }

        // A level point at least MinPlayerDistance from every player, truck excluded.
        internal static bool TryFarLevelPoint(out Vector3 pos)
        {
            // Draws up to 50 random points with replacement, so a point can be tried more than
            // once. Null or Truck points are skipped, and any player within MinPlayerDistance (15
            // m) rejects the draw. The chosen point is raised 0.1 m. Returns false with pos at
            // zero when there are no points or all draws fail.
            pos = Vector3.zero;
            var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) return false;
            var players = SemiFunc.PlayerGetList();

            for (int tries = 0; tries < 50; tries++)
            {
                var lp = points[UnityEngine.Random.Range(0, points.Count)];
                if (!lp || lp.Truck) continue;
                bool ok = true;
                // A null player list means no distance check, so any non-truck point is accepted.
                if (players != null)
                    foreach (var pl in players)
                        if (pl && Vector3.Distance(pl.transform.position, lp.transform.position) < MinPlayerDistance) { ok = false; break; }
                if (!ok) continue;
                pos = lp.transform.position + Vector3.up * 0.1f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts 10 s in the past, so the first key press is never blocked by the debounce.
        /// </summary>
        private float lastDebugSpawn = -10f;
        private void DebugKeyTick()
        {
            if (!CfgDebugSpawn.Value || Setup == null) return;
            if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
            // Unscaled time keeps the 0.75 s debounce working even when the time scale is 0.
            if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
            lastDebugSpawn = Time.unscaledTime;

            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the Huissier."); return; }
                if (!(SemiFunc.RunIsLevel() && PlayerAvatar.instance != null)) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }

                var t = PlayerAvatar.instance.transform;
                // The forward vector is flattened onto the ground plane, so the spot is 3 m ahead
                // horizontally and 0.2 m up whatever the avatar's pitch.
                var fwd = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                var pos = t.position + fwd * 3f + Vector3.up * 0.2f;

                // An existing Huissier is moved rather than duplicated, so this key never adds a
                // second one.
                var existing = HuissierAI.Existing();
                if (existing != null)
                {
                    existing.DebugBring(pos);
                    Log.LogInfo($"[Debug] Huissier brought to {pos}.");
                    return;
                }

                HuissierAI.SkipTeleportUntil = Time.time + 5f;
                // LookRotation(-fwd) turns the new Huissier to face back toward the player.
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-fwd), false);
                handledLevel = LevelGenerator.Instance; // his own spawn is not also "the level's" spawn
                Log.LogInfo($"[Debug] Huissier spawned at {pos}.");
            }
            catch (System.Exception e)
            {
                Log.LogError("[Debug] Spawn failed: " + e);
            }
        }
    }

    // With a pool weight of 0, the enemy is stripped from the game's regular
    // monster picks, so the regular draw never picks it.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class DirectorExcludePatch
    {
        /// <summary>
        /// Harmony prefix that runs before EnemyDirector.AmountSetup. It acts only when the pool
        /// weight is 0 and Setup exists, and it clears the enemy from all three difficulty lists
        /// before the original method runs.
        /// </summary>
        static void Prefix(EnemyDirector __instance)
        {
            if (Plugin.CfgPoolWeight.Value > 0) return;
            if (Plugin.Setup == null) return;
            int removed = Strip(__instance.enemiesDifficulty1) + Strip(__instance.enemiesDifficulty2) + Strip(__instance.enemiesDifficulty3);
            if (removed > 0)
                Plugin.Log.LogInfo("[Huissier] Removed from the regular monster picks (spawns as one extra per level).");
        }

        private static int Strip(System.Collections.Generic.List<EnemySetup> list)
        {
            if (list == null) return 0;
            // Matches by reference or by the asset name set in Register, so a same-named copy of
            // the setup is removed too. Returns how many entries this list lost.
            return list.RemoveAll(s => s == Plugin.Setup || (s != null && s.name == "Enemy - Huissier"));
        }
    }
}
