/*
 * Each test builds a World from config text, with sections and keys joined by semicolons, then
 * drives it by running time, pressing keys and moving the player or the king's body. It checks the
 * outcome through the log text, the config file written, the registered enemy and the live king's
 * state. Helpers shared with the rule tests (SpawnKey, Fast, ToExposed, DropFromHigh) are declared
 * here. They must be used on a World whose config enables the spawn key, since they rely on the F2
 * press spawning the king.
 */
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace RoiDesRats.Tests;

// One test a job of shared/jobs.md, through the plug-in as the example host loads it.
public class JobTests
{
    /// <summary>
    /// Other configs append their own sections to this one after a ";", so every test that presses
    /// F2 starts from it.
    /// </summary>
    internal const string SpawnKey = "[Debug];EnableSpawnKey = true";

    [Fact]
    public void J1_Load_binds_every_setting_reads_edits_and_registers_the_prefab()
    {
        using var w = new World("[King];Health = 300;[Spawn];PoolWeight = 40;DifficultyTier = 3");
        Assert.Contains("loaded: enemy prefab built and registered", w.Log);
        string cfg = File.ReadAllText(w.ConfigPath);
        // The leading "\n" makes each key match only at the start of a line, so "Speed" is not
        // satisfied by "HiddenSpeed = " or "SlamSpeed = ".
        foreach (var key in new[] { "Health", "HiddenSpeed", "ExposedAfterWave", "NoticeRange", "ForgetAfter", "HoldTime", "SlamSpeed", "SlamDamage", "TriggerRange", "TruckSafeRange",
                                    "FirstWaveDelay", "IntervalMin", "IntervalMax", "Warning", "Length", "Speed", "Width", "RatCount", "DamagePerSecond", "DamageCapPerWave",
                                    "SlowInside", "BonusChance", "PoolWeight", "DifficultyTier", "EnableSpawnKey", "SpawnKey", "Language" })
            Assert.Contains("\n" + key + " = ", cfg);
        Assert.Contains("Health = 300", cfg);
        // Assert.Single needs this World's registration to be the only one listed; the second
        // World below is checked the same way.
        var setup = Assert.Single(Enemies.RegisteredEnemies);
        // PoolWeight = 40 from the config must come out as a rarity chance of 40.
        Assert.Equal(40f, setup.rarityPreset.chance);
        var prefab = Assert.Single(setup.spawnObjects).Prefab;
        Assert.Equal(300, prefab.GetComponentInChildren<EnemyHealth>(true).health);
        Assert.Equal(EnemyParent.Difficulty.Difficulty3, prefab.GetComponent<EnemyParent>().difficulty);
        var model = prefab.transform.Find("Enemy/Visuals/RatKingModel");
        Assert.NotNull(model.Find("king").GetComponent<MeshRenderer>());
        Assert.NotNull(model.Find("King Squeaks").GetComponent<AudioSource>());
        Assert.Equal(6, Kit.Materials.Length);
        Assert.NotNull(prefab.GetComponentInChildren<RatKingAI>(true));
        // A weight of 0 keeps it out of the normal draw.
        using var never = new World("[Spawn];PoolWeight = 0");
        Assert.Equal(0f, Assert.Single(Enemies.RegisteredEnemies).rarityPreset.chance);
    }

    [Fact]
    public void J2_Bonus_copy_spawns_once_at_a_quiet_point_on_the_host()
    {
        using var w = new World("[Spawn];BonusChance = 100");
        // No king after 3.5 s but one by 5.5 s, so the bonus spawn falls in that window.
        w.Run(3.5f);
        Assert.Null(w.King);
        w.Run(2f);
        Assert.Contains("Bonus copy spawned", w.Log);
        Assert.True(Vector3.Distance(w.King.transform.position, w.Player.transform.position) >= Plugin.MinPlayerDistance);
        // Five more seconds with still a single king shows the bonus copy is not spawned a second
        // time.
        w.Run(5f);
        Assert.Single(RatKingAI.All);
    }

    [Fact]
    public void J3_Debug_key_spawns_ahead_then_brings_the_same_copy()
    {
        using var w = new World(SpawnKey);
        w.Press(KeyCode.F2);
        Assert.Contains("[Debug] Roi des rats spawned", w.Log);
        // The log is passed as the failure message so a misplaced spawn can be traced.
        Assert.True(Vector3.Distance(w.King.transform.position, new Vector3(-1f, 0f, -5f)) < 0.5f, w.Log);
        w.Player.transform.position = new Vector3(0f, 0f, 20f);
        w.Press(KeyCode.F2); // within 0.75 s: ignored
        w.Run(1f);
        // A second after the move, the press brings the existing copy instead of adding one: still
        // a single king, now within 0.5 m of (4, 0, 20).
        w.Press(KeyCode.F2);
        Assert.Contains("brought to", w.Log);
        Assert.Single(RatKingAI.All);
        Assert.True(Vector3.Distance(w.King.transform.position, new Vector3(4f, 0f, 20f)) < 0.5f);
    }

    [Fact]
    public void J4_Auto_language_names_the_prefab_and_live_copies_in_the_game_locale()
    {
        using var w = new World(SpawnKey, locale: "de-AT");
        w.Press(KeyCode.F2);
        w.Run(1.5f);
        // The German name on both the shared prefab and the live copy shows that the "de-AT"
        // locale resolved to German for each.
        Assert.Equal("Rattenkönig", Plugin.Prefab.GetComponent<EnemyParent>().enemyName);
        Assert.Equal("Rattenkönig", w.King.GetComponentInParent<EnemyParent>(true).enemyName);
    }

    [Fact]
    public void J5_The_king_runs_his_cycle_and_burrows_at_the_wall()
    {
        using var w = new World(SpawnKey + ";[Wave];FirstWaveDelay = 2");
        w.Press(KeyCode.F2);
        // The time limits are 40 s to reach Flee and then 15 s more to return to Lurk, enough for
        // one full cycle.
        w.RunUntil(RatKingAI.State.Flee, 40f);
        w.RunUntil(RatKingAI.State.Lurk, 15f);
        string log = w.Log;
        int at = 0;
        foreach (var step in new[] { "Spawned (hidden in the walls)", "Spawn -> Lurk", "Lurk -> Warn", "Wave towards Host", "Warn -> Wave", "Wave -> Exposed", "Exposed -> Flee", "Fleeing to a wall", "Flee -> Lurk" })
        {
            // Each search starts where the previous step was found, so the steps must appear in
            // this order. A step logged more than once only needs one occurrence after the one
            // before it.
            int next = log.IndexOf(step, at);
            Assert.True(next >= 0, $"missing or out of order: {step}\n{log}");
            at = next;
        }
    }

    [Fact]
    public void J6_The_wave_hurts_players_inside_up_to_the_cap_and_slows_the_local_one()
    {
        using var w = new World(SpawnKey + ";[Wave];FirstWaveDelay = 0;Warning = 0;[Damage];DamagePerSecond = 20;DamageCapPerWave = 7");
        w.Press(KeyCode.F2);
        w.RunUntil(RatKingAI.State.Wave);
        bool slowed = false;
        // The loop stops after 60 steps of 0.1 s (6 s) or when the wave ends. One tick at a 0.6
        // speed multiplier is enough to count as slowed.
        for (int i = 0; i < 60 && w.King.state == RatKingAI.State.Wave; i++) { w.Run(0.1f); slowed |= PlayerController.instance.speedMultiplier == 0.6f; }
        Assert.True(slowed, w.Log);
        // At 20 per second the wave could deal far more, so ending at 93 shows the cap of 7
        // bounded the total.
        Assert.Equal(93, w.Player.playerHealth.health);
        // Chunks of at least 2.5 HP, the last one trimmed to the cap.
        Assert.True(w.Log.Contains("took 1 damage"), w.Log);
        // 3 + 3 + 1 = 7: whole chunks until the cap, then the remainder.
        Assert.Contains("took 3 damage", w.Log);
    }

    internal static void ToExposed(World w)
    {
        w.Press(KeyCode.F2);
        w.RunUntil(RatKingAI.State.Exposed);
    }

    /// <summary>
    /// With no first-wave delay and no warning, the king reaches Wave, and then Exposed, soon after
    /// the F2 spawn.
    /// </summary>
    internal const string Fast = SpawnKey + ";[Wave];FirstWaveDelay = 0;Warning = 0";

    // Lifts the held king 2.5 m, lets go and lets him fall.
    internal static void DropFromHigh(World w, PhysGrabber grabber)
    {
        w.Body.transform.position += Vector3.up * 2.5f;
        w.Run(0.1f);
        grabber.ReleaseObject();
        w.Run(1.5f);
    }

    [Fact]
    public void J7_A_held_then_dropped_king_slams_into_the_floor()
    {
        using var w = new World(Fast);
        ToExposed(w);
        var grabber = w.Player.GetComponent<PhysGrabber>();
        grabber.Grab(w.Body.physGrabObject);
        w.Run(0.5f);
        // Half a second of holding has not yet ended the Exposed state.
        Assert.Equal(RatKingAI.State.Exposed, w.King.state);
        DropFromHigh(w, grabber);
        Assert.Contains("Slammed at", w.Log);
        // Against 120 in the test where SlamSpeed = 0 turns slam damage off, 100 means the slam
        // cost 20 health; it also sends him to Flee.
        Assert.Equal(100, w.King.GetComponent<EnemyHealth>().healthCurrent);
        Assert.Equal(RatKingAI.State.Flee, w.King.state);
    }

    [Fact]
    public void J8_Death_plays_sound_and_particles_and_drops_the_orb_where_he_is()
    {
        using var w = new World(Fast);
        ToExposed(w);
        Vector3 at = w.Body.transform.position;
        var health = w.King.GetComponent<EnemyHealth>();
        health.Hurt(10, Vector3.forward);
        // A 10-point hit leaves him alive and spawns the hurt sound as a root object; the
        // 500-point hit then kills.
        Assert.Contains(Engine.Roots, g => g.name == "Sound hurt");
        health.Hurt(500, Vector3.forward);
        Assert.Contains(Engine.Roots, g => g.name == "Sound death");
        // The prefab's particle systems stay idle while those of the live copy, found two parents
        // up from the AI, all play. The death effect runs on the instance, not the shared prefab.
        Assert.All(Plugin.Prefab.transform.Find("Particles").GetComponentsInChildren<ParticleSystem>(true), p => Assert.False(p.isPlaying));
        Assert.True(w.King.transform.parent.parent.Find("Particles").GetComponentsInChildren<ParticleSystem>(true).All(p => p.isPlaying));
        var orb = Engine.Roots.Single(g => g.name == "Enemy Orb Medium");
        // The medium orb must land within 0.5 m of the body's position at the Exposed state.
        Assert.True(Vector3.Distance(orb.transform.position, at) < 0.5f);
        Assert.False(w.King.gameObject.activeInHierarchy);
    }
}
