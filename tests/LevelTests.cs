/*
 * Covers when and where she appears: the regular monster draw, a bonus copy rolled once per level,
 * the debug spawn key, her spawn-to-patrol routine, her return after despawning, and the
 * quiet-point search that keeps spawns away from players. Levels starts a run and plays the given
 * number of levels for two seconds each. The other tests put config lines before start so they
 * apply at load. Spawn positions are read back from the log with At.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Bibliothecaire.Tests;

public class LevelTests
{
    static Script Levels(int count, params string[] setup)
    {
        var s = new Script(setup).Do("start");
        // Two seconds per level gives the regular draw time to place and log its enemies.
        for (int i = 0; i < count; i++) s.Do("level", "wait 2");
        return s;
    }

    [Fact]
    public void TheRegularDrawCanPickHerUnlessHerWeightIsZero()
    {
        // Over six levels, the default weight must pick her at least once.
        Assert.Contains("[Game] Enemy - Bibliothecaire spawned at", Levels(6).Log);

        // With PoolWeight 0 she leaves the draw and is reported only as a possible per-level
        // extra.
        var none = Levels(6, "config Spawn PoolWeight 0");
        Assert.Contains("[Bibliothecaire] Removed from the regular monster picks (spawns as one extra per level).", none.Log);
        Assert.DoesNotContain("Enemy - Bibliothecaire spawned", none.Log);
    }

    [Fact]
    public void TheBonusCopySpawnsOnceALevelAfterFourSecondsAwayFromPlayers()
    {
        // BonusChance 100 forces the bonus spawn, and Bob at (20, 20) is a second player the spawn
        // point must also keep 15 units from.
        var s = new Script("config Spawn BonusChance 100", "config Spawn PoolWeight 0", "player Bob 20 20", "start", "level", "wait 3.9");
        Assert.DoesNotContain("Level Bibliothecaire spawned", s.Log);
        // The copy appears between 3.9 and 4.1 s after the level starts.
        var at = s.Do("wait 0.2").At("[Bibliothecaire] Level Bibliothecaire spawned at ");
        Assert.True(Vector3.Distance(at, Vector3.zero) >= 15f && Vector3.Distance(at, new Vector3(20, 0, 20)) >= 15f);
        // The next level logs a second bonus spawn, yet only one BiblioAI exists afterwards.
        s.Do("wait 10", "level", "wait 6");
        Assert.Equal(2, s.Count("Level Bibliothecaire spawned"));
        Assert.Single(Object.FindObjectsOfType<BiblioAI>());
    }

    [Fact]
    public void TheBonusIsRolledOnceALevelAndNeverAddsASecondCopy()
    {
        // With the default BonusChance the roll fails and is logged exactly once over ten seconds.
        var s = new Script("config Spawn PoolWeight 0", "start", "level", "wait 10");
        Assert.Equal(1, s.Count("[Bibliothecaire] Not in this level (roll "));
        Assert.Contains(" >= 0).", s.Log);

        // She already exists from WithHer, so even a certain bonus roll must add no copy.
        var key = Script.WithHer("config Spawn BonusChance 100").Do("wait 6");
        Assert.DoesNotContain("Level Bibliothecaire spawned", key.Log);
        Assert.Single(Object.FindObjectsOfType<BiblioAI>());
    }

    [Fact]
    public void TheDebugKeySpawnsHerAheadOfThePlayerThenBringsHer()
    {
        // Debug keys are on but no level has started, so F12 only reports that it needs a level.
        var s = new Script("config Debug EnableDebugKeys true", "start", "key F12", "wait 0.1");
        Assert.Contains("[Debug] Spawn key only works inside a level.", s.Log);
        // In a level, F12 places her 4 units ahead of the Host at the origin, turned back toward
        // him. After the Host moves to (10, 10), pressing it again moves the same instance to 4
        // units ahead of him.
        s.Do("level", "wait 1", "key F12", "wait 0.1");
        Assert.Contains("[Debug] Bibliothecaire spawned at (0.00, 0.20, 4.00).", s.Log);
        Assert.True(Vector3.Dot(Script.Her.transform.forward, Vector3.forward) < -0.99f);   // facing the player
        s.Do("move Host 10 10", "wait 1", "key F12", "wait 0.1");
        Assert.Contains("[Debug] Bibliothecaire brought to (10.00, 0.20, 14.00).", s.Log);
        Assert.Single(Object.FindObjectsOfType<BiblioAI>());

        // Without EnableDebugKeys, F12 does nothing and logs no [Debug] line.
        var off = new Script("start", "level", "wait 0.1", "key F12", "wait 1");
        Assert.DoesNotContain("[Debug]", off.Log);
    }

    [Fact]
    public void AfterSpawningSheWaitsThenPatrolsAndComesBackAfterDespawning()
    {
        // The only copy comes from the bonus, about 4 s in and at least 15 units from the Host.
        var s = new Script("config Spawn BonusChance 100", "config Spawn PoolWeight 0", "start", "level", "wait 4.1");
        Assert.True(Vector3.Distance(s.At("[Bibliothecaire] Spawned at "), Vector3.zero) >= 15f);
        // At 5.4 s she is still in Spawn; by 5.8 s she has begun Patrol.
        s.Do("wait 1.3");
        Assert.Equal(BiblioAI.State.Spawn, Script.Her.state);
        var start = Script.Her.transform.position;
        s.Do("wait 0.4");
        Assert.Equal(BiblioAI.State.Patrol, Script.Her.state);
        // Twenty seconds of patrol must include an idle pause and carry her more than 6 units from
        // where patrol began.
        s.Do("wait 20");
        Assert.Contains("[Bibliothecaire] Spawn -> Patrol", s.Log);
        Assert.Contains("[Bibliothecaire] Patrol -> Idle", s.Log);
        Assert.Contains("[Bibliothecaire] Idle -> Patrol", s.Log);
        Assert.True(Vector3.Distance(start, Script.Her.transform.position) > 6f);

        // Within 480 more seconds she despawns and a second Spawned at line is logged.
        s.Do("wait 480");
        Assert.Contains("[Game] Librarian despawned", s.Log);
        Assert.Equal(2, s.Count("[Bibliothecaire] Spawned at "));
    }

    [Fact]
    public void QuietPointsKeepAwayFromPlayersUnlessNoneIsFree()
    {
        new Script("start", "level");
        // On an open level, twenty draws around the origin, searching 0 to 999 units out, all land
        // at least MinPlayerDistance away.
        for (int i = 0; i < 20; i++)
        {
            Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out var p));
            Assert.True(p.magnitude >= Plugin.MinPlayerDistance);
        }
        // On a floor only 10 wide every point is near the Host. The search falls back to a near
        // point other than the player's own spot, and a 50 to 60 band beyond the floor yields
        // none.
        new Script("floor -5 -5 5 5", "start", "level");                    // every point is near the player
        Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out var near));
        Assert.True(near.magnitude < Plugin.MinPlayerDistance && near != new Vector3(0, 0.1f, 0));
        Assert.False(Plugin.TryQuietPoint(new Vector3(0, 0, 1), 50f, 60f, out _));
    }
}
