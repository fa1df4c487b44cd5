/*
 * Drives the Bibliothecaire through scripted command strings to check what a player's grab
 * provokes. She breaks free, blocks a re-grab, then charges and gags the grabber once, keeps
 * hitting without a new mute, and ends the chase for each listed reason. Each test builds a fresh
 * Script, runs commands that advance simulated time, then asserts on the accumulated Log and on
 * live state reached through Script.Her and Script.Player. The sight test instead checks
 * Reach.Sees directly against a dropped item.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Bibliothecaire.Tests;

public class GrabTests
{
    [Fact]
    public void GrabbedSheBreaksFreeGagsTheGrabberOnceThenKeepsHitting()
    {
        // By 0.3 s she has torn loose: the grabber list is already empty, and a second grab is
        // refused while she is in Charge.
        var s = Script.WithHer().Do("grab Host", "wait 0.3");
        Assert.Contains("[Bibliothecaire] Grabbed by Host: hunting them.", s.Log);
        Assert.Empty(Script.Her.GetComponent<Enemy>().Rigidbody.physGrabObject.playerGrabbing);
        Assert.Contains("[Game] Host can't grab", s.Do("grab Host").Log);      // the re-grab is blocked
        Assert.Equal(BiblioAI.State.Charge, Script.Her.state);
        // Within five seconds the gag lands once (40 damage, 100 to 60) and then a plain hit
        // follows (15, 60 to 45). The Shhh line appears once, and a mute timer below 57 s shows
        // the mute was not restarted.
        s.Do("wait 5");
        Assert.Equal(1, s.Count("Gagged Host"));
        Assert.Contains("[Game] Host hurt by 40 (health 60)", s.Log);
        Assert.Contains("[Game] Host hurt by 15 (health 45)", s.Log);
        Assert.Equal(1, s.Count("[UI] Shhh..."));
        Assert.True(Script.Player("Host").voiceChat.overrideMuteTimer < 57f);  // no new mute
        Assert.DoesNotContain("Gives up", s.Log);
    }

    [Fact]
    public void ARemoteGrabberIsHuntedAndWearsTheTape()
    {
        // Bob is a second player placed at (2, 2). The tape must hang on his jaw attach point, and
        // no [UI] line may appear for him.
        var s = Script.WithHer("player Bob 2 2").Do("grab Bob", "wait 3");
        Assert.Contains("[Bibliothecaire] Grabbed by Bob: hunting them.", s.Log);
        Assert.Contains("[Bibliothecaire] Gagged Bob", s.Log);
        Assert.NotNull(Script.Player("Bob").playerAvatarVisuals.attachPointJawTop.Find("Bibliothecaire Tape"));
        Assert.DoesNotContain("[UI]", s.Log);
    }

    [Fact]
    public void WithoutGrabAngerAGrabChangesNothing()
    {
        // With GrabAnger off, the grab must neither log a hunt nor push her into Charge.
        var s = Script.WithHer("config Combat GrabAnger false").Do("grab Host", "wait 2");
        Assert.DoesNotContain("Grabbed by", s.Log);
        Assert.DoesNotContain("Charge", s.Log);
    }

    [Fact]
    public void AHeavyItemBlocksHerSightALightOneDoesNot()
    {
        new Script("start", "level");
        // The crate is dropped between the eye point at z 10 and the Host. Setting only its
        // rigidbody mass to 1 must restore sight, so Sees weighs the blocker's mass and not just
        // its shape.
        var crate = Game.DropItem("crate", 0, 5, new Vector3(3, 3, 1), 10f);
        World.Run(1f);
        var eye = new Vector3(0, 1.3f, 10);
        Assert.False(Reach.Sees(eye, Script.Player("Host")));
        crate.rb.mass = 1f;
        Assert.True(Reach.Sees(eye, Script.Player("Host")));
    }

    [Theory]
    [InlineData("shaken off", "grab Host|wait 0.1|move Host 30 0")]
    [InlineData("shaken off", "config Combat LoseSightTime 1|wall|move Host 0 -12|grab Host")]
    [InlineData("time limit", "config Combat AngryMaxTime 5|grab Host")]
    [InlineData("can't reach", "floor -30 -30 30 30|floor 5 -1 7 1 4|grab Host|wait 0.5|move Host 6 0")]
    [InlineData("target gone", "grab Host|wait 0.5|gone")]
    public void TheChaseEnds(string why, string commands)
    {
        // Config and floor lines must apply before she spawns, so they are split out and passed to
        // WithHer; the remaining lines then run in their given order.
        var lines = commands.Split('|');
        var s = Script.WithHer(lines.Where(l => l.StartsWith("config") || l.StartsWith("floor")).ToArray());
        // Two words are handled here rather than by Script: gone disables the Host directly, and
        // wall builds a barrier.
        foreach (var l in lines.Where(l => !l.StartsWith("config") && !l.StartsWith("floor")))
            if (l == "gone") Script.Player("Host").isDisabled = true;
            else if (l != "wall") s.Do(l);
            else
            {
                // The wall is made kinematic and moved to z -6 so it stays fixed. The Host then
                // stands behind it at z -12, and with LoseSightTime 1 she loses sight of him.
                var wall = Game.DropItem("wall", 0, -6, new Vector3(6, 3, 10), 100f);
                wall.rb.isKinematic = true;
                wall.transform.position = new Vector3(0, 1.5f, -6);
            }
        // Eight seconds outlasts every row's limit, such as AngryMaxTime 5.
        s.Do("wait 8");
        Assert.Contains("[Bibliothecaire] Gives up the chase (" + why + ").", s.Log);
    }
}
