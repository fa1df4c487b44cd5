/*
 * Tests her tidying. A valuable that falls and makes noise draws her over, she loads it shrunk
 * onto her cart and stacks loads in layers. She puts the oldest down when the cart is full, lets a
 * player take an item back, refuses oversized items for a while, and hears less far while
 * charging. Item finds a physics object by name, UntilOnCart polls until its scale drops below
 * full, and Near builds a drop command relative to her position. An item on the cart shows scale
 * 0.8 and positive zero-gravity and indestructible timers.
 */
using System.Globalization;
using UnityEngine;
using Xunit;

namespace Bibliothecaire.Tests;

public class TidyTests
{
    static PhysGrabObject Item(string name) => System.Array.Find(Object.FindObjectsOfType<PhysGrabObject>(), o => o.name == name);

    // waits until the item is shrunk onto her cart
    static void UntilOnCart(Script s, string item)
    {
        // At most 100 steps of 0.1 s, ten seconds of simulated time, and it returns whether or not
        // the item shrank.
        for (int i = 0; i < 100 && Item(item).transform.localScale.x > 0.99f; i++) s.Do("wait 0.1");
    }

    static string Near(string item, float dx, float dz = 0f)
    {
        var p = Script.Her.transform.position;
        // InvariantCulture keeps a dot as the decimal separator under any system culture.
        return string.Format(CultureInfo.InvariantCulture, "drop {0} {1} {2}", item, p.x + dx, p.z + dz);
    }

    [Fact]
    public void AFallenValuableRidesOnHerCartShrunkAndStacked()
    {
        // The dropped vase makes the noise she follows; the shout made on her way there is
        // ignored.
        var s = Script.WithHer().Do("drop vase 3 6", "wait 0.6", "voice 0.25", "wait 0.5", "voice 0", "wait 4");
        Assert.Contains("[Bibliothecaire] Noise: going to tidy vase (", s.Log);
        Assert.Contains("[Bibliothecaire] Patrol -> Tidy", s.Log);
        Assert.Contains("[Bibliothecaire] Tidy -> PickUp", s.Log);
        Assert.DoesNotContain("too loud", s.Log);                              // voices are ignored while tidying
        var vase = Item("vase");
        // On the cart the vase sits at 0.8 scale, floating and unbreakable, within 2.5 units of
        // her.
        Assert.Equal(0.8f, vase.transform.localScale.x, 3);
        Assert.True(vase.zeroGravityTimer > 0f && vase.indestructibleTimer > 0f);
        Assert.True(Vector3.Distance(vase.midPoint, Script.Her.transform.position) < 2.5f);

        // After the crate and then the urn are loaded, the urn must rest more than 0.5 above the
        // vase.
        s.Do("drop crate 3 8 1.2 0.8 0.8", "wait 5", "drop urn 2 5", "wait 5");
        Assert.True(Item("urn").midPoint.y > Item("vase").midPoint.y + 0.5f);   // a new layer on top
    }

    [Fact]
    public void AFullCartPutsDownItsOldest()
    {
        // CartCapacity 2 is filled by the vase and the cup. Loading the bowl puts the vase back at
        // full size, with its indestructible timer running out within 2 s, while the cup and bowl
        // stay shrunk.
        var s = Script.WithHer("config Distraction CartCapacity 2").Do("drop vase 3 6", "wait 5", "drop cup 2 7", "wait 5", "drop bowl 1 4");
        UntilOnCart(s, "bowl");
        s.Do("wait 0.5");
        var vase = Item("vase");
        Assert.Equal(1f, vase.transform.localScale.x, 3);
        Assert.InRange(vase.indestructibleTimer, 0.01f, 2f);
        Assert.Equal(0.8f, Item("cup").transform.localScale.x, 3);
        Assert.Equal(0.8f, Item("bowl").transform.localScale.x, 3);

        // The Host takes the cup off, leaving the bowl as the oldest. Adding the plate and then
        // the spoon must evict the bowl and not the newer plate.
        s.Do("grab Host cup", "wait 1", "release Host", "wait 1", Near("plate", 2f));   // the load keeps its order
        UntilOnCart(s, "plate");
        s.Do("wait 1", Near("spoon", 2f));
        UntilOnCart(s, "spoon");
        s.Do("wait 0.5");
        Assert.Equal(1f, Item("bowl").transform.localScale.x, 3);
        Assert.Equal(0.8f, Item("plate").transform.localScale.x, 3);
    }

    [Fact]
    public void AnErrandCutShortLetsItsItemBeHeardAgain()
    {
        // A hit from 2 units dazes her mid-errand. A later EnemyInvestigate call on the same vase
        // must start a second errand.
        var s = DazeTests.HitFrom(Script.WithHer().Do("drop vase 3 8", "wait 1"), 2f).Do("wait 7");
        Assert.Contains("[Bibliothecaire] Tidy -> Dazed", s.Log);
        var noise = Item("vase").GetComponent<PhysGrabObjectImpactDetector>();
        noise.EnemyInvestigate(10f, noise.transform.position);
        Assert.Equal(2, s.Count("Noise: going to tidy vase"));
    }

    [Fact]
    public void AnItemTakenBackLeavesTheCartAtFullSizeAndStaysUnbreakable()
    {
        // Held for a second off the cart, the vase is back at full size with 0.3 to 1.1 s of
        // indestructibility left. Two seconds after release the timer is 0 and gravity is back on.
        var s = Script.WithHer().Do("drop vase 3 6", "wait 5", "grab Host vase", "wait 1");
        var vase = Item("vase");
        Assert.Equal(1f, vase.transform.localScale.x, 3);
        Assert.InRange(vase.indestructibleTimer, 0.3f, 1.1f);
        s.Do("release Host", "wait 2");
        Assert.Equal(0f, vase.indestructibleTimer);
        Assert.True(vase.rb.useGravity);
    }

    [Fact]
    public void AnItemTooBigIsRefusedAndIgnoredForTwentySeconds()
    {
        // The logged size is 0.8 times the 2 1 1 passed to drop. The statue draws Refuse and a Tsk
        // instead of a pickup, and it keeps full scale.
        var s = Script.WithHer().Do("drop statue 3 6 2 1 1 20", "wait 6");
        Assert.Contains("[Bibliothecaire] statue is too big for the cart (1.60 x 0.80 x 0.80 m): leaves it.", s.Log);
        Assert.Contains("[Bibliothecaire] Tidy -> Refuse", s.Log);
        Assert.Contains("[Sound] Tsk tsk.wav", s.Log);
        Assert.Equal(1f, Item("statue").transform.localScale.x);
        // A new noise right away is ignored. Eighteen seconds and a shove later, past the
        // twenty-second ignore, the same noise starts another errand.
        var noise = Item("statue").GetComponent<PhysGrabObjectImpactDetector>();
        noise.EnemyInvestigate(10f, noise.transform.position);
        Assert.Equal(1, s.Count("Noise: going to tidy statue"));
        s.Do("wait 18", "shove 2 0 4");
        noise.EnemyInvestigate(10f, noise.transform.position);
        Assert.Equal(2, s.Count("Noise: going to tidy statue"));
    }

    [Fact]
    public void TheRangeIsShorterWhileCharging()
    {
        var far = Script.WithHer();
        // At 18 units a drop is beyond her normal tidy range.
        Assert.DoesNotContain("Noise: going", far.Do(Near("vase", 18f), "wait 2").Log);

        string[] shout = { "voice 0.25", "wait 0.3", "voice 0" };
        // ChargeSpeed 1 and the 14-unit gap keep her in Charge while the drops land. At 11 units a
        // drop goes unheard, yet at 3 it is still heard.
        var charging = Script.WithHer("config Combat ChargeSpeed 1").Do("move Host 0 -14").Do(shout).Do("wait 3").Do(shout);
        Assert.Equal(BiblioAI.State.Charge, Script.Her.state);
        Assert.DoesNotContain("Noise: going", charging.Do(Near("vase", 11f), "wait 1").Log);
        Assert.Contains("Noise: going to tidy cup", charging.Do(Near("cup", 3f), "wait 1").Log);
    }
}
