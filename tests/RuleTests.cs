/*
 * Each test checks one rule behind the jobs on a fresh World: language codes, the choice of quiet
 * spawn points, the once-per-level bonus roll and its time-out, and host-only spawning. Further
 * tests cover wave path length, Warn standing down, hold time, slam damage and where the orb lands
 * over a pit. Several tests change the live level afterwards, by editing LevelPathPoints, adding a
 * new LevelGenerator or moving the player, and then run time to see the plugin react. The helpers
 * and configs come from JobTests through the static using.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static RoiDesRats.Tests.JobTests;

namespace RoiDesRats.Tests;

// The rules the jobs rest on, related cases grouped.
public class RuleTests
{
    /// <summary>
    /// A two-second warning leaves time to move the player while the king is in Warn.
    /// </summary>
    const string Warned = SpawnKey + ";[Wave];FirstWaveDelay = 0;Warning = 2";

    [Fact]
    public void Language_codes_are_normalised_and_a_set_language_beats_the_locale()
    {
        // Regional Chinese maps to script codes, Latin American Spanish to es-419, and only
        // Brazilian Portuguese keeps its region. Case, spaces and "_" are tolerated, and an
        // unknown code or null falls back to "en".
        foreach (var (given, code) in new[] { ("zh_TW", "zh-Hant"), ("zh-HK", "zh-Hant"), ("zh-CN", "zh-Hans"), ("es-MX", "es-419"), ("es-ES", "es"), ("pt-BR", "pt-BR"),
                                              ("pt-PT", "pt"), ("fr-CA", "fr"), (" DE_at ", "de"), ("xx-YY", "en"), (null, "en") })
            Assert.Equal(code, Lang.Normalize(given));
        // The configured Italian must win over the German locale.
        using var w = new World(SpawnKey + ";[Language];Language = it", locale: "de-DE");
        w.Run(1.5f);
        Assert.Equal("Re dei ratti", Plugin.Prefab.GetComponent<EnemyParent>().enemyName);
    }

    [Fact]
    public void A_quiet_point_skips_the_truck_keeps_away_from_players_and_honours_the_range()
    {
        using var w = new World();
        // Forty draws from the origin only ever return the two non-truck points, at y = 0.1.
        for (int i = 0; i < 40; i++)
        {
            Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0, 999, out var p));
            Assert.Contains(p, new[] { new Vector3(0f, 0.1f, 20f), new Vector3(25f, 0.1f, 0f) });
        }
        // From (25, 0, 1) the point (25, 0.1, 0) is about 1.005 m away. It is inside the 0-to-5
        // range, but a lower bound of 2 excludes it, so the second call fails.
        Assert.True(Plugin.TryQuietPoint(new Vector3(25f, 0f, 1f), 0f, 5f, out var near));
        Assert.Equal(new Vector3(25f, 0.1f, 0f), near);
        Assert.False(Plugin.TryQuietPoint(new Vector3(25f, 0f, 1f), 2f, 5f, out _));
        // Only a point 7 m from the player is left beside the truck: taken after 45 tries.
        var points = LevelGenerator.Instance.LevelPathPoints;
        // Keeps only the point at the origin and the truck points.
        points.RemoveAll(p => p.transform.position != Vector3.zero && !p.Truck);
        Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0, 999, out var late));
        Assert.Equal(new Vector3(0f, 0.1f, 0f), late);
        points.RemoveAll(p => !p.Truck);
        // With only truck points left there is nothing to return.
        Assert.False(Plugin.TryQuietPoint(Vector3.zero, 0, 999, out _));
    }

    [Fact]
    public void The_bonus_chance_is_rolled_once_per_level()
    {
        using var w = new World("[Spawn];BonusChance = 0");
        var points = LevelGenerator.Instance.LevelPathPoints.ToList();
        // A new level, generated a frame after it appears.
        LevelGenerator NextLevel(bool quiet)
        {
            var next = new GameObject("Next level").AddComponent<LevelGenerator>();
            next.LevelPathPoints.AddRange(points.Where(p => p.Truck || quiet));
            w.Run(0.1f);
            // Generated is set one 0.1 s step after the level object appears.
            next.Generated = true;
            return next;
        }
        w.Run(6f);
        // The roll at this level's start was made at 0, so raising the chance now must not spawn a
        // king.
        Plugin.CfgSpawnChance.Value = 100;
        w.Run(6f);
        Assert.Null(w.King);
        // The next level rolls again and loses.
        Plugin.CfgSpawnChance.Value = 0;
        NextLevel(true);
        w.Run(6f);
        Assert.Null(w.King);
        // A won roll holds while quiet points are missing.
        Plugin.CfgSpawnChance.Value = 100;
        var last = NextLevel(false);
        w.Run(6f);
        Plugin.CfgSpawnChance.Value = 0;
        // The roll won at 100 is kept: once quiet points return, a king spawns within 2 s although
        // the chance is now 0.
        last.LevelPathPoints.AddRange(points.Where(p => !p.Truck));
        w.Run(2f);
        Assert.NotNull(w.King);
    }

    [Fact]
    public void The_bonus_gives_up_after_29_s_without_a_quiet_point()
    {
        using var w = new World("[Spawn];BonusChance = 100");
        var points = LevelGenerator.Instance.LevelPathPoints;
        var kept = points.Where(p => !p.Truck).ToList();
        points.RemoveAll(p => !p.Truck);
        // 31 s with only truck points passes the 29 s limit, so restoring the points later spawns
        // nothing.
        w.Run(31f);
        points.AddRange(kept);
        w.Run(3f);
        Assert.Null(w.King);
    }

    [Fact]
    public void Only_the_host_inside_a_level_spawns()
    {
        using var w = new World(SpawnKey + ";[Spawn];BonusChance = 100");
        // In a room but not the master client, neither the key nor the 100% bonus may spawn.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        w.Press(KeyCode.F2);
        w.Run(6f);
        Assert.Contains("[Debug] Only the host can spawn", w.Log);
        Assert.Null(w.King);
        PhotonNetwork.IsMasterClient = true;
        // As host again but outside a level, the key is refused with its own message.
        RunManager.instance.levelIsLevel = false;
        w.Press(KeyCode.F2);
        Assert.Contains("Spawn key only works inside a level", w.Log);
        Assert.Null(w.King);
    }

    [Fact]
    public void The_wave_path_is_extended_to_the_mesh_edge_cut_to_the_length_or_cancelled()
    {
        using (var w = new World(Fast))
        {
            w.Press(KeyCode.F2);
            w.RunUntil(RatKingAI.State.Wave);
            // In the default layout the path to the host is extended to 9 m.
            Assert.Contains("Wave towards Host: 9 m.", w.Log);
        }
        using (var w = new World(Fast + ";Length = 5"))
        {
            w.Press(KeyCode.F2);
            w.Player.transform.position = new Vector3(-1f, 0f, 5f);
            w.RunUntil(RatKingAI.State.Wave);
            // With the player closer, the path is cut to the configured length of 5 m.
            Assert.Contains("Wave towards Host: 5 m.", w.Log);
        }
        using (var w = new World(Warned))
        {
            w.Press(KeyCode.F2);
            w.RunUntil(RatKingAI.State.Warn);
            // The player is moved to where no path reaches them, so the warned wave is cancelled.
            w.Player.transform.position = new Vector3(-1f, 0f, -14f);
            w.RunUntil(RatKingAI.State.Lurk, 3f);
            Assert.Contains("No path to the player: wave cancelled", w.Log);
            Assert.DoesNotContain("Wave towards", w.Log);
        }
        using (var w = new World(Warned))
        {
            w.Press(KeyCode.F2);
            w.RunUntil(RatKingAI.State.Warn);
            // A path under 1 m launches no wave.
            w.Player.transform.position = w.King.transform.position;
            w.RunUntil(RatKingAI.State.Lurk, 3f);
            Assert.DoesNotContain("Wave towards", w.Log);
        }
    }

    [Fact]
    public void Warn_stands_down_when_the_target_left_or_is_in_the_truck()
    {
        // Each case builds its own World. One moves the player far off to (0, 0, 24), the other
        // marks them in the truck; after 2.5 s, past the 2 s warning, Warn must have fallen back
        // to Lurk.
        foreach (var move in new System.Action<World>[] { w => w.Player.transform.position = new Vector3(0f, 0f, 24f), w => w.Player.RoomVolumeCheck.inTruck = true })
        {
            using var w = new World(Warned);
            w.Press(KeyCode.F2);
            w.RunUntil(RatKingAI.State.Warn);
            move(w);
            w.Run(2.5f);
            Assert.Contains("Warn -> Lurk", w.Log);
            Assert.DoesNotContain("Wave towards", w.Log);
        }
    }

    [Fact]
    public void Hold_time_zero_breaks_grabs_and_a_longer_one_releases_after_it()
    {
        using (var w = new World(Fast + ";[King];HoldTime = 0"))
        {
            ToExposed(w);
            w.Player.GetComponent<PhysGrabber>().Grab(w.Body.physGrabObject);
            w.Run(0.3f);
            // With a hold time of 0 the grab is already broken after 0.3 s.
            Assert.Empty(w.Body.physGrabObject.playerGrabbing);
        }
        using (var w = new World(Fast + ";[King];HoldTime = 3;ExposedAfterWave = 30"))
        {
            ToExposed(w);
            w.Player.GetComponent<PhysGrabber>().Grab(w.Body.physGrabObject);
            w.Run(1f);
            Assert.Single(w.Body.physGrabObject.playerGrabbing);
            w.Run(2.2f);
            // Still held at 1 s but released by 3.2 s, and the release sends him to Flee.
            Assert.Empty(w.Body.physGrabObject.playerGrabbing);
            Assert.Equal(RatKingAI.State.Flee, w.King.state);
        }
    }

    [Fact]
    public void Slam_speed_zero_turns_slam_damage_off()
    {
        using var w = new World(Fast + ";[King];SlamSpeed = 0");
        ToExposed(w);
        var grabber = w.Player.GetComponent<PhysGrabber>();
        grabber.Grab(w.Body.physGrabObject);
        DropFromHigh(w, grabber);
        Assert.DoesNotContain("Slammed", w.Log);
        // 120 is the health with no slam loss; the job test's slam leaves 100.
        Assert.Equal(120, w.King.GetComponent<EnemyHealth>().healthCurrent);
    }

    [Fact]
    public void Killed_over_a_pit_the_orb_drops_a_step_in_from_the_last_edge()
    {
        using var w = new World(Fast);
        ToExposed(w);
        w.Player.GetComponent<PhysGrabber>().Grab(w.Body.physGrabObject);
        // The first move is followed by a step, so a position on the floor is recorded before the
        // body crosses its edge.
        w.Body.transform.position = new Vector3(5f, 0.3f, 9.5f);
        w.Run(0.2f);
        // This second position is past the floor's edge, over the pit.
        w.Body.transform.position = new Vector3(5f, 0.3f, 11.5f);
        w.Run(0.2f);
        w.King.GetComponent<EnemyHealth>().Hurt(500, Vector3.forward);
        w.Run(0.1f);
        Assert.True(w.Log.Contains("Killed over a pit"), w.Log);
        var orb = Engine.Roots.Single(g => g.name.StartsWith("Enemy Orb"));
        // The orb is expected near (5, 0.6, 8.8): back on the floor behind the last edge, not
        // under the kill point at z = 11.5.
        Assert.True(Vector3.Distance(orb.transform.position, new Vector3(5f, 0.6f, 8.8f)) < 0.15f, orb.transform.position.ToString());
    }
}
