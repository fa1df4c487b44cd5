/*
 * Drives a scripted game holding the Librarian through Script commands and HitFrom, then checks
 * her state and the log lines. A hit from in front dazes her until she returns to patrol. A hit
 * from behind, a zero DazeDuration or a second hit soon after a daze does not daze her. A kill
 * logs her death, drops her orb at her body or on a ledge, and brings her back later with 120
 * health.
 */
using System.Globalization;
using UnityEngine;
using Xunit;

namespace Bibliothecaire.Tests;

public class DazeTests
{
    // Host steps to where she looks (or behind her), then hits her
    internal static Script HitFrom(Script s, float ahead, int damage = 10)
    {
        // A positive ahead puts Host in front of her along her forward vector and a negative one
        // behind her. The invariant culture keeps a dot as the decimal point in the move command
        // whatever the machine's locale.
        var her = Script.Her.GetComponent<Enemy>().Rigidbody.transform;
        var p = her.position + her.forward * ahead;
        return s.Do(string.Format(CultureInfo.InvariantCulture, "move Host {0} {1}", p.x, p.z), "hit Host " + damage);
    }

    [Fact]
    public void AHitInTheFaceDazesHer()
    {
        // The 0.1 s wait lets the hit take effect before her state is read. The further 6 s must
        // be enough for both the Dazed -> Patrol line and the outro sound to appear.
        var s = HitFrom(Script.WithHer(), 3f).Do("wait 0.1");
        Assert.Equal(BiblioAI.State.Dazed, Script.Her.state);
        Assert.Contains("[Sound] Beamer Stun Intro", s.Log);
        s.Do("wait 6");
        Assert.Contains("[Bibliothecaire] Dazed -> Patrol", s.Log);
        Assert.Contains("[Sound] Beamer Stun Outro", s.Log);
    }

    [Theory]
    [InlineData(-3f, "")]                                      // from behind
    [InlineData(3f, "config Combat DazeDuration 0")]
    [InlineData(3f, "again")]                                  // within 12 s of the last daze
    public void SomeHitsDazeNothing(float ahead, string setup)
    {
        // For "again", the first hit and 7 s of waiting leave the second hit inside the cooldown,
        // so exactly one "-> Dazed" line is expected. The other two cases expect none.
        var s = setup == "again" ? HitFrom(Script.WithHer(), 3f).Do("wait 7") : Script.WithHer(setup);
        HitFrom(s, ahead).Do("wait 0.1");
        Assert.NotEqual(BiblioAI.State.Dazed, Script.Her.state);
        Assert.Equal(setup == "again" ? 1 : 0, s.Count("-> Dazed"));
    }

    [Fact]
    public void KilledSheDropsHerLoadAndHerOrbThenComesBack()
    {
        // Her body position is read before the kill so that the logged orb position can be checked
        // against it within 0.05.
        var s = Script.WithHer().Do("drop vase 3 6", "wait 5");
        var body = Script.Her.GetComponent<Enemy>().Rigidbody.transform.position;
        var enemy = Script.Her.GetComponent<EnemyHealth>();
        s.Do("hit Host 500");
        Assert.Contains("[Sound] Bang Death", s.Log);
        Assert.Contains("[Sound] Bowtie Despawn Spark", s.Log);
        Assert.Contains("[Particles] Particles play", s.Log);
        Assert.True(Vector3.Distance(s.At("[Game] Librarian dropped its orb at "), body) < 0.05f);
        Assert.Contains("[Game] Librarian despawned", s.Log);
        var vase = System.Array.Find(Object.FindObjectsOfType<PhysGrabObject>(), o => o.name == "vase");
        s.Do("wait 1");
        // One second after the kill the vase must be at scale 1 on x and still have a positive
        // indestructibleTimer.
        Assert.Equal(1f, vase.transform.localScale.x, 3);
        Assert.True(vase.indestructibleTimer > 0f);
        // After 120 s a second "Spawned at" line must appear and her health must read 120 again.
        s.Do("wait 120");
        Assert.Equal(2, s.Count("[Bibliothecaire] Spawned at "));
        Assert.Equal(120, enemy.healthCurrent);
    }

    [Fact]
    public void KilledOverAPitHerOrbAppearsOnTheLedge()
    {
        // The floor from -10 to 10 at height 3 and the two shoves move her before the kill. Both
        // the message and the drop point must give the same ledge point, (8.8, 3.6, 0).
        var s = Script.WithHer("floor -10 -10 10 10 3").Do("shove 9.5 3 0", "wait 0.3", "shove 12 0.5 0", "wait 0.3", "hit Host 500");
        Assert.Contains("[Bibliothecaire] Killed over a pit: its orb appears on the edge, at (8.8, 3.6, 0.0)", s.Log);
        Assert.Equal(new Vector3(8.8f, 3.6f, 0f), s.At("[Game] Librarian dropped its orb at "));
    }

    [Fact]
    public void AnOrbSpotSetBySomethingElseIsLeftAlone()
    {
        var s = Script.WithHer("floor -10 -10 10 10 3");
        // Giving CustomValuableSpawnTransform a value before the same pit case keeps that spot:
        // the orb drops at (1, 3, 1), and neither the pit message nor a second notice appears.
        var other = new GameObject("other mod's spot").transform;
        other.position = new Vector3(1, 3, 1);
        Script.Her.GetComponent<Enemy>().CustomValuableSpawnTransform = other;
        s.Do("shove 9.5 3 0", "wait 0.3", "shove 12 0.5 0", "wait 0.3", "hit Host 500");
        Assert.Equal(1, s.Count("[Bibliothecaire] Orb spot already set by something else: left alone."));
        Assert.DoesNotContain("Killed over a pit", s.Log);
        Assert.Equal(new Vector3(1, 3, 1), s.At("[Game] Librarian dropped its orb at "));
    }
}
