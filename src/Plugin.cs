/*
 * Registers the Rat King enemy with REPOLib at startup. Each frame it runs an optional per-level
 * bonus spawn, a host-only debug spawn key and a once-a-second name refresh. Awake binds every
 * setting, applies the Harmony patches, then builds the prefab and registers it. A failure there
 * is logged rather than thrown, and if it happens before Register assigns Setup, the null Setup
 * turns off both spawn paths. BonusSpawnTick waits for a newly generated level, rolls the bonus
 * chance once, and places a copy on a quiet level-path point, then marks that level handled. Lang
 * resolves a language code and pushes the matching name into the prefab and every live copy.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RoiDesRats;

// The Rat King: it moves inside the walls and, when a player gets close, bursts out in a wave of rats that
// runs towards them and damages (then slows) anyone it reaches. No wave starts near the truck.

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "zenmelia.repo.roidesrats";
    public const string NAME = "Roi des rats";
    public const string VERSION = "1.0.0";

    /// <summary>
    /// Default for the DifficultyTier setting, whose accepted range is 1 to 3.
    /// </summary>
    internal const int DefaultTier = 2;
    internal const KeyCode DefaultKey = KeyCode.F2;

    // King
    internal static ConfigEntry<int> CfgHealth, CfgDamageCap, CfgRats;
    /// <summary>
    /// These entries, like CfgHealth on the line above, are only assigned by BindModConfig;
    /// CfgHealth is read once by PrefabBuilder.Build, so its value is fixed into the prefab at that
    /// moment.
    /// </summary>
    internal static ConfigEntry<float> CfgHiddenSpeed, CfgTrigger, CfgTruckSafe, CfgFirst, CfgIntervalMin, CfgIntervalMax, CfgWarn;
    internal static ConfigEntry<float> CfgWaveLength, CfgWaveSpeed, CfgWaveWidth, CfgDps, CfgSlow, CfgExposed;
    internal static ConfigEntry<float> CfgNotice, CfgForget, CfgHoldTime, CfgSlamSpeed;
    internal static ConfigEntry<int> CfgSlamDamage;

    /// <summary>
    /// Instance and Log are set first thing in Awake, before anything else in the plugin can use
    /// them.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<int> CfgPoolWeight, CfgSpawnChance, CfgDifficulty;
    internal static ConfigEntry<bool> CfgDebugSpawn;
    internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;
    /// <summary>
    /// Used as the TriggerRange default, as the upper bound of the Warning and Speed ranges, and as
    /// the radius inside which TryQuietPoint treats a point as too close to a player.
    /// </summary>
    internal const float MinPlayerDistance = 15f;

    /// <summary>
    /// Setup is created in Register and Prefab in PrefabBuilder.Build; while Setup is null,
    /// BonusSpawnTick and DebugKeyTick return at once.
    /// </summary>
    internal static EnemySetup Setup;
    internal static GameObject Prefab;

    Harmony harmony;

    /// <summary>
    /// The Wave descriptions chain with "..." so that TriggerRange through IntervalMax read as one
    /// sentence in the config file; the AcceptableValueRange bounds make BepInEx clamp out-of-range
    /// values.
    /// </summary>
    static void BindModConfig(ConfigFile c)
    {
        CfgHealth = c.Bind("King", "Health", 120, new ConfigDescription("Hit points. It can only be hit while exposed.", new AcceptableValueRange<int>(10, 3000)));
        CfgHiddenSpeed = c.Bind("King", "HiddenSpeed", 2.5f, new ConfigDescription("Speed of the king moving inside the walls (m/s).", new AcceptableValueRange<float>(0.5f, 10f)));
        CfgExposed = c.Bind("King", "ExposedAfterWave", 6f, new ConfigDescription("The king stays out of the wall during the wave and this long after it (s).", new AcceptableValueRange<float>(0f, 60f)));
        CfgNotice = c.Bind("King", "NoticeRange", 60f, new ConfigDescription("Inside the walls, the king follows a player within this range (m).", new AcceptableValueRange<float>(5f, 100f)));
        CfgForget = c.Bind("King", "ForgetAfter", 15f, new ConfigDescription("Seconds the king keeps going to the spot where it last heard a player.", new AcceptableValueRange<float>(0f, 120f)));
        CfgHoldTime = c.Bind("King", "HoldTime", 3f, new ConfigDescription("Seconds a player may hold the king while it is out. 0 = every grab is broken.", new AcceptableValueRange<float>(0f, 30f)));
        CfgSlamSpeed = c.Bind("King", "SlamSpeed", 6f, new ConfigDescription("Impact speed that hurts the king when it is held or dropped (m/s). 0 = no slam damage.", new AcceptableValueRange<float>(0f, 30f)));
        CfgSlamDamage = c.Bind("King", "SlamDamage", 20, new ConfigDescription("Damage of one slam.", new AcceptableValueRange<int>(0, 500)));

        CfgTrigger = c.Bind("Wave", "TriggerRange", MinPlayerDistance, new ConfigDescription("A wave starts only when a player is within this range of the king (m)...", new AcceptableValueRange<float>(3f, 60f)));
        CfgTruckSafe = c.Bind("Wave", "TruckSafeRange", 20f, new ConfigDescription("...never within this range of the truck (m)...", new AcceptableValueRange<float>(0f, 100f)));
        CfgFirst = c.Bind("Wave", "FirstWaveDelay", 20f, new ConfigDescription("...not before this long after it appeared (s)...", new AcceptableValueRange<float>(0f, 300f)));
        CfgIntervalMin = c.Bind("Wave", "IntervalMin", 60f, new ConfigDescription("...and then every IntervalMin to IntervalMax seconds.", new AcceptableValueRange<float>(5f, 600f)));
        CfgIntervalMax = c.Bind("Wave", "IntervalMax", 90f, new ConfigDescription("...", new AcceptableValueRange<float>(5f, 600f)));
        CfgWarn = c.Bind("Wave", "Warning", 4f, new ConfigDescription("Squeaking in the walls before a wave (s).", new AcceptableValueRange<float>(0f, MinPlayerDistance)));
        CfgWaveLength = c.Bind("Wave", "Length", 25f, new ConfigDescription("Distance the wave runs, from the king towards the nearest player and beyond (m).", new AcceptableValueRange<float>(5f, 80f)));
        CfgWaveSpeed = c.Bind("Wave", "Speed", 4.5f, new ConfigDescription("Speed of the wave (m/s).", new AcceptableValueRange<float>(1f, MinPlayerDistance)));
        CfgWaveWidth = c.Bind("Wave", "Width", 1.8f, new ConfigDescription("Width of the carpet of rats (m).", new AcceptableValueRange<float>(0.5f, 5f)));
        CfgRats = c.Bind("Wave", "RatCount", 70, new ConfigDescription("Rats drawn in a wave.", new AcceptableValueRange<int>(10, 300)));

        CfgDps = c.Bind("Damage", "DamagePerSecond", 5f, new ConfigDescription("Damage per second inside the wave...", new AcceptableValueRange<float>(0f, 100f)));
        CfgDamageCap = c.Bind("Damage", "DamageCapPerWave", 25, new ConfigDescription("...at most this much per player and per wave.", new AcceptableValueRange<int>(0, 200)));
        CfgSlow = c.Bind("Damage", "SlowInside", 0.6f, new ConfigDescription("Speed multiplier inside the wave (0.6 = -40%).", new AcceptableValueRange<float>(0.1f, 1f)));
    }

    /// <summary>
    /// Settings are bound before the build because PrefabBuilder.Build reads CfgHealth and Register
    /// reads CfgPoolWeight.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Log = Logger;
        // Rolled at most once per level in BonusSpawnTick, and only when no copy already exists; 0
        // means no roll can pass.
        CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
            new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.",
            new AcceptableValueRange<int>(0, 100)));
        // Copied into the RarityPreset only in Register, which is why a change needs a restart.
        CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
            new ConfigDescription("Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
            new AcceptableValueRange<int>(0, 300)));
        CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", DefaultTier,
            new ConfigDescription("Enemy tier (1-3): size of the orb it drops. Needs a restart.", new AcceptableValueRange<int>(1, 3)));
        CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false, "Host only: the key brings the Roi des rats 4 m in front of you (or spawns it).");
        CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", DefaultKey, "Debug spawn key.");

        BindModConfig(Config);
        Lang.Bind(Config);

        // PatchAll applies every Harmony-attributed class found in this assembly.
        harmony = new Harmony(GUID);
        harmony.PatchAll(typeof(Plugin).Assembly);

        // Any exception here is logged and swallowed, so the plugin keeps running Update even if
        // the enemy never got registered.
        try
        {
            Kit.Init();
            Prefab = PrefabBuilder.Build();
            Register();
            Log.LogInfo($"{NAME} v{VERSION} loaded: enemy prefab built and registered with REPOLib.");
        }
        catch (Exception e)
        {
            Log.LogError("Failed to build/register the Roi des rats: " + e);
        }
    }

    /// <summary>
    /// Wraps the prefab in an EnemyContent that carries an EnemySetup and a RarityPreset built from
    /// PoolWeight. DontUnloadUnusedAsset keeps Unity from unloading these runtime-made objects when
    /// nothing references them.
    /// </summary>
    static void Register()
    {
        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - " + NAME;
        Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.status = EnemySetup.Status.Enabled;
        Setup.spawnObjects = new List<PrefabRef>();
        Setup.levelsCompletedCondition = false;
        Setup.levelsCompletedMin = 0;
        Setup.levelsCompletedMax = 10;
        var rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = NAME + " Rarity";
        rarity.chance = CfgPoolWeight.Value;
        rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.rarityPreset = rarity;
        var content = ScriptableObject.CreateInstance<EnemyContent>();
        content.name = NAME;
        content.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The setup and spawn list are written through reflection; Prefab is the only spawn
        // object.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });
        // Hands the content to REPOLib's enemy registry, which is how the king enters the normal
        // monster draw.
        Enemies.RegisterEnemy(content);
    }

    /// <summary>
    /// Backing field for Holder; Unity's null check also treats a destroyed object as null, so
    /// Holder makes a fresh one in that case.
    /// </summary>
    static GameObject holder;

    /// <summary>
    /// A lazily made, inactive, hidden object that survives scene loads. Children placed under it
    /// stay inactive in the hierarchy, so their scripts do not start.
    /// </summary>
    internal static GameObject Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject(NAME + "PrefabHolder");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder;
        }
    }

    /// <summary>
    /// Each tick throttles itself: the bonus spawn to once per second, the debug key to a 0.75 s
    /// cooldown, the language push to 1 Hz.
    /// </summary>
    void Update()
    {
        BonusSpawnTick();
        DebugKeyTick();
        Lang.Tick();
    }

    /// <summary>
    /// handledLevel is the last level already dealt with. levelReadyTime is -1 until the current
    /// level has been seen generated. rolled makes the bonus chance roll once per level, and
    /// nextSpawnTry spaces attempts one second apart.
    /// </summary>
    LevelGenerator handledLevel;
    float nextSpawnTry, levelReadyTime = -1f;
    bool rolled;

    /// <summary>
    /// Timeline per level: on the first generated frame it only records the time. From 4 s on it
    /// tries once per second. Once the roll passes, it keeps looking for a quiet point until 29 s
    /// after ready, then gives up. Every exit that sets handledLevel ends all work for that level.
    /// </summary>
    void BonusSpawnTick()
    {
        if (Setup == null) return;
        var level = LevelGenerator.Instance;
        if (level == null || !level.Generated)
        {
            // Resetting here restarts the 4 s wait for the next level that finishes generating.
            levelReadyTime = -1f;
            return;
        }
        if (level == handledLevel) return;
        try
        {
            // Clients and non-level runs mark the level handled and never spawn; only the host or
            // single player places the bonus copy.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) { handledLevel = level; return; }
            if (levelReadyTime < 0f)
            {
                levelReadyTime = Time.time;
                rolled = false;
                nextSpawnTry = 0f;
                return;
            }
            float sinceReady = Time.time - levelReadyTime;
            if (sinceReady < 4f || Time.time < nextSpawnTry) return;
            nextSpawnTry = Time.time + 1f;

            // A copy already present, for example from the normal draw, means no bonus copy is
            // added.
            if (RatKingAI.Existing() != null) { handledLevel = level; return; }
            if (!rolled)
            {
                rolled = true;
                // Random.Range(0, 100) yields 0 to 99, so with BonusChance 30 the roll passes for
                // values 0 to 29, which is 30 of 100.
                if (UnityEngine.Random.Range(0, 100) >= CfgSpawnChance.Value) { handledLevel = level; return; }
            }
            // Vector3.zero as the origin turns off the distance band, so the 0 and 999 limits are
            // not applied.
            if (!TryQuietPoint(Vector3.zero, 0, 999, out Vector3 pos))
            {
                // A failed search before 29 s is retried on the next one-second attempt; the roll
                // is not repeated.
                if (sinceReady < 29f) return;
                handledLevel = level;
                return;
            }
            handledLevel = level;
            // Set before SpawnEnemy so the value is already in place when the spawned copy starts.
            RatKingAI.SkipTeleportUntil = Time.time + 5f;
            Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
            Log.LogInfo($"[{NAME}] Bonus copy spawned at {pos}.");
        }
        catch (Exception e)
        {
            // Marking the level handled on error stops a retry and a new error log every second.
            handledLevel = level;
            Log.LogError("[Roi des rats] Level spawn failed: " + e);
        }
    }

    // A random level-path point outside the truck, preferably far from every player; false if none was found.
    internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
    {
        pos = Vector3.zero;
        var pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (pts == null || pts.Count == 0) return false;
        var players = SemiFunc.PlayerGetList();
        // Up to 60 random draws. A candidate that is null, in the truck, or outside [minD, maxD]
        // of a non-zero origin is skipped. For draws 0 to 44, a point also needs no enabled player
        // within 15 m. From draw 45 on, any point that passes the other filters is accepted.
        for (int tries = 0; tries < 60; tries++)
        {
            var cand = pts[UnityEngine.Random.Range(0, pts.Count)];
            if (!cand || cand.Truck) continue;
            Vector3 p = cand.transform.position;
            if (from != Vector3.zero) { float dist = Vector3.Distance(from, p); if (dist < minD || dist > maxD) continue; }
            bool quiet = true;
            if (players != null) foreach (var pl in players)
                if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < MinPlayerDistance) { quiet = false; break; }
            // The point is lifted 0.1 m so the spawn does not start inside the floor.
            if (quiet || tries >= 45) { pos = p + Vector3.up * 0.1f; return true; }
        }
        // Reached only when no draw passed the filters that applied to it, or when the level has
        // no path points.
        return false;
    }

    /// <summary>
    /// Starts at -10 so the first press is never blocked by the 0.75 s cooldown.
    /// </summary>
    float lastDebugSpawn = -10f;

    /// <summary>
    /// Unscaled time keeps the cooldown working when the time scale is changed.
    /// </summary>
    void DebugKeyTick()
    {
        if (!CfgDebugSpawn.Value || Setup == null) return;
        if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
        if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
        lastDebugSpawn = Time.unscaledTime;
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the " + NAME + "."); return; }
            if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }
            var t = PlayerAvatar.instance.transform;
            // Forward is flattened onto the horizontal plane, so the target is 4 m ahead at the
            // player's height whatever the pitch.
            Vector3 fwd = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
            Vector3 pos = t.position + fwd * 4f + Vector3.up * 0.2f;
            // Snaps to the nearest NavMesh point within 3 m, lifted 0.1 m; with no hit, the raw
            // point 0.2 m above ground level is kept.
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 3.0f, NavMesh.AllAreas)) pos = hit.position + Vector3.up * 0.1f;
            var existing = RatKingAI.Existing();
            // An existing king is moved instead of a second one being spawned.
            if (existing != null) { existing.DebugBring(pos); Log.LogInfo($"[Debug] {NAME} brought to {pos}."); return; }
            RatKingAI.SkipTeleportUntil = Time.time + 5f;
            // LookRotation(-fwd) makes the new king face back towards the player.
            Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-fwd), false);
            // Marking the level handled stops BonusSpawnTick from adding a second copy to this
            // level.
            handledLevel = LevelGenerator.Instance;
            Log.LogInfo($"[Debug] {NAME} spawned at {pos}.");
        }
        catch (Exception e)
        {
            Log.LogError("[Debug] Spawn failed: " + e);
        }
    }
}

// Per-mod localisation. 21 language codes: en fr de es es-419 it pt pt-BR ru uk pl tr ja ko zh-Hans zh-Hant ar da fi sv th.
internal static class Lang
{
    /// <summary>
    /// Every entry has a matching key in NameTable, and Normalize only ever returns one of these
    /// codes.
    /// </summary>
    internal static readonly string[] Codes = { "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl", "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th" };
    internal static ConfigEntry<string> Cfg;
    static string code = "en";
    /// <summary>
    /// Starts far in the past so the first read of Code resolves the language at once.
    /// </summary>
    static float codeAt = -99f;
    static float nextTick;

    internal static void Bind(ConfigFile config)
    {
        // "Auto" comes first, then the codes, so only these values pass the AcceptableValueList.
        var opts = new List<string> { "Auto" };
        opts.AddRange(Codes);
        Cfg = config.Bind("Language", "Language", "Auto",
            new ConfigDescription("Language of this monster's in-game texts (its name when grabbed). Auto = the game's language (English if the game's language is not one of these).",
            new AcceptableValueList<string>(opts.ToArray())));
    }

    // 1 Hz: push the monster's name (prefab + every live copy) in the language of the moment, so a change of
    // Language applies without a restart.
    internal static void Tick()
    {
        // Unscaled time keeps the refresh running while the game's time scale is changed.
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 1f;
        try
        {
            string n = Name;
            // Renaming the prefab makes copies spawned later start with the current name.
            if (Plugin.Prefab)
            {
                var ep = Plugin.Prefab.GetComponentInChildren<EnemyParent>(true);
                if (ep) ep.enemyName = n;
            }
            // Live copies are only written when their name differs; any exception is swallowed so
            // a failure never breaks Update.
            foreach (var e in RatKingAI.All)
                if (e) { var ep = e.GetComponentInParent<EnemyParent>(true); if (ep && ep.enemyName != n) ep.enemyName = n; }
        }
        catch (Exception) { }
    }

    internal static string Code
    {
        get
        {
            // The resolved code is cached for one second, so a changed setting or game locale
            // shows up within that time.
            if (Time.unscaledTime - codeAt < 1f) return code;
            codeAt = Time.unscaledTime;
            string c = Cfg != null ? Cfg.Value : "Auto";
            // Auto, empty or null settings follow Unity Localization's selected locale, and fall
            // back to "en" if there is none or the lookup throws.
            if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                c = "en";
                try
                {
                    var loc = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                    if (loc != null) c = loc.Identifier.Code;
                }
                catch (Exception) { }
            }
            code = Normalize(c);
            return code;
        }
    }

    internal static string Normalize(string c)
    {
        // Example: "zh_TW" becomes "zh-tw", which contains "tw" and maps to zh-Hant; "es-MX" maps
        // to es-419; "pt-BR" lowers to "pt-br" and maps to pt-BR.
        c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
        if (c.StartsWith("zh"))
            return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo")) ? "zh-Hant" : "zh-Hans";
        if (c.StartsWith("es")) return (c == "es" || c == "es-es") ? "es" : "es-419";
        if (c.StartsWith("pt")) return c == "pt-br" ? "pt-BR" : "pt";
        // Any other value keeps its first two letters, so "fr-CA" gives "fr". A code not in the
        // list, such as "nl", and an empty string both give "en".
        string two = c.Length >= 2 ? c.Substring(0, 2) : c;
        return Array.IndexOf(Codes, two) >= 0 ? two : "en";
    }

    // A message in the current language, falling back to English.
    internal static string Pick(Dictionary<string, string> t)
        => t.TryGetValue(Code, out var s) && !string.IsNullOrEmpty(s) ? s : t["en"];

    // The monster's name.
    internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string> {
        { "en", "Rat King" }, { "fr", "Roi des rats" }, { "de", "Rattenkönig" }, { "es", "Rey de las ratas" },
        { "es-419", "Rey de las ratas" }, { "it", "Re dei ratti" }, { "pt", "Rei dos Ratos" }, { "pt-BR", "Rei dos Ratos" },
        { "ru", "Крысиный король" }, { "uk", "Щурячий король" }, { "pl", "Szczurzy król" }, { "tr", "Sıçan Kral" },
        { "ja", "鼠の王" }, { "ko", "쥐의 왕" }, { "zh-Hans", "鼠王" }, { "zh-Hant", "鼠王" }, { "ar", "ملك الجرذان" },
        { "da", "Rottekonge" }, { "fi", "Rottakuningas" }, { "sv", "Råttkung" }, { "th", "ราชาหนู" }
    };
    /// <summary>
    /// Read by Tick every second; Code's one-second cache keeps this cheap.
    /// </summary>
    internal static string Name => Pick(NameTable);
    // This monster has no message of its own.
    internal const bool HasMessages = false;
}
