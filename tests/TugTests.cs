/*
 * Tests the tug of war over a stamped held item and the tearing of seals by shaking. He wins when
 * a lone holder stands still, and loses on time when the holder backs away or when two players
 * hold. He also loses when the item is pulled out of reach, and he takes it if it is released. A
 * won or retaken item gets an appeal period, and hard shaking out of his sight tears the seal.
 */
using System.Linq;
using Huissier;
using UnityEngine;
using Xunit;
using static World;

public class TugTests
{
    static HuissierAI.State State => Ai.state;

    /// Runs until the tug starts and his first pull has measured where the holders stand.
    static void Tug()
    {
        Assert.True(RunUntil(() => State == HuissierAI.State.Tug, 3f));
        Engine.Step();
    }

    [Fact]
    public void J10_TugOfWarIsWonByBackingAwayOrPullingOutOfReachAndLostByStandingStill()
    {
        // The lone holder does nothing, so after 3.2 s he confiscates.
        var item = Stamped();
        Tug();
        Assert.True(Shown("Tug of war!"));
        Engine.Run(3.2f);
        Assert.True(Logged("Tug -> Confiscate"));

        item = Stamped();
        Tug();
        // Moving the holder 1.3 m makes him lose on time. He is stunned for more than 2 s and the
        // player keeps the item.
        Player.transform.position += Vector3.forward * 1.3f;
        Engine.Run(3.2f);
        Assert.True(Logged("Tug lost (time"));
        Assert.Equal(HuissierAI.State.Stunned, State);
        Assert.True(Ai.GetComponent<Enemy>().StateStunned.stunTimer > 2f);
        Assert.Contains(Player.physGrabber, item.physGrabObject.playerGrabbing);

        Stamped();
        Tug();
        // A 5 m jump breaks the tug within 1 s.
        Player.transform.position += Vector3.forward * 5f;
        Engine.Run(1f);
        Assert.True(Logged("Tug lost (pulled out of reach"));

        Stamped();
        Tug();
        Player.physGrabber.Release();
        Engine.Run(0.2f);
        Assert.True(Logged("Tug: they let go."));
        Assert.True(Logged("Confiscated Held Valuable"));

        // With TugOfWar off he confiscates without any tug.
        Stamped("Seizure.TugOfWar=false");
        Engine.Run(3f);
        Assert.True(Logged("Confiscated Held Valuable"));
        Assert.False(Logged("Tug of war over"));
    }

    [Fact]
    public void J11_AnItemWonInATugOrTakenBackFromTheArchivesIsLeftAloneAppealTime()
    {
        var item = Stamped();
        Tug();
        // Winning by pulling the item out of reach gives it a 25 s appeal.
        Player.transform.position += Vector3.forward * 5f;
        Engine.Run(1f);
        Assert.True(Shown("Appeal: the Bailiff leaves this item alone for 25 s"));
        Engine.Run(20f);
        // About 21 s later, still inside the appeal, the player stands 1.5 m in front of him and
        // he stays in Patrol.
        Player.transform.position = Body(Ai) + Ai.transform.forward * 1.5f;
        Face(Player, Body(Ai));
        Engine.Run(3f);
        Assert.Equal(HuissierAI.State.Patrol, State);
        Assert.Contains(Player.physGrabber, item.physGrabObject.playerGrabbing);
        Engine.Run(5f);
        // By about 29 s the appeal has lapsed, and a second "Tug of war over" line shows the item
        // is contested again.
        Assert.Equal(2, BepInEx.Logging.ManualLogSource.Lines.Count(l => l.Contains("Tug of war over")));

        Start();
        Player.transform.position = new Vector3(2f, 0f, 38f);
        item = ValuableObject.Create("Vase", 500f, new Vector3(33f, 0.15f, 33f));
        Spawn(new Vector3(31f, 0f, 31f), new Vector3(1f, 0f, 1f));
        // Taking a deposited item back off the archives also grants an appeal.
        Assert.True(RunUntil(() => Logged("Deposit -> Patrol"), 15f));
        Player.transform.position = item.transform.position + Vector3.back * 2f;
        Face(Player, item.transform.position);
        Player.physGrabber.Grab(item.physGrabObject);
        Engine.Run(0.5f);
        Assert.True(Logged("Appeal on Vase (taken back from the archives)"));
        Assert.True(Shown("Appeal: the Bailiff leaves this item alone for 25 s"));

        // AppealTime 0 disables appeals: nothing is logged and no message is shown.
        Stamped("Seizure.AppealTime=0");
        Tug();
        Player.transform.position += Vector3.forward * 5f;
        Engine.Run(1f);
        Assert.False(Logged("Appeal on"));
        Assert.False(Shown("Appeal"));
    }

    /// He stands 2.5 m from a player holding a sealed valuable, stopped by a knee-high barrier.
    static ValuableObject SealedBeyondABarrier(Vector3 facing, params string[] settings)
    {
        Start(settings);
        Face(Player, new Vector3(20f, 0f, 17f));
        var item = Held(1000f);
        Seals.Apply(item.physGrabObject.photonView.ViewID, 600f, 2f);
        // The barrier's top is at 0.8 m (centre 0.4), and he stands 0.4 m from it at z 17.1.
        Level.AddBox("Barrier", new Vector3(20f, 0.4f, 17.5f), new Vector3(4f, 0.8f, 0.2f));
        Spawn(new Vector3(20f, 0f, 17.1f), facing);
        return item;
    }

    [Fact]
    public void J12_HardShakingOutOfHisSightTearsTheSeal()
    {
        var item = SealedBeyondABarrier(Vector3.back);
        // Facing away, he doesn't see the shaking. The seal tears between 1.5 and 3 s and the mass
        // returns to 1, and the seal tag is gone 0.7 s later.
        Player.physGrabber.Shake(0.15f);
        Engine.Run(1.5f);
        Assert.True(Seals.IsSealed(item.physGrabObject));
        Engine.Run(1.5f);
        Assert.True(Logged("Seal torn off Held Valuable"));
        Assert.Equal(1f, item.physGrabObject.rb.mass);
        Engine.Run(0.7f);
        Assert.Null(Object.FindObjectOfType<SealTag>());

        // Facing the holder, he sees the shaking, so the seal holds for 5 s.
        item = SealedBeyondABarrier(Vector3.forward);
        Player.physGrabber.Shake(0.15f);
        Engine.Run(5f);
        Assert.True(Seals.IsSealed(item.physGrabObject));

        // TearShakeSeconds 0 turns tearing off, and the shake hint is never shown.
        item = SealedBeyondABarrier(Vector3.back, "Seizure.TearShakeSeconds=0");
        Player.physGrabber.Shake(0.15f);
        Engine.Run(5f);
        Assert.True(Seals.IsSealed(item.physGrabObject));
        Assert.False(Shown("Seized! Shake it hard"));
    }

    [Fact]
    public void TheShakeHintShowsAtMostEveryTwentySecondsForTheSameItem()
    {
        var item = SealedBeyondABarrier(Vector3.forward);
        Engine.Run(0.5f);
        // Releasing and re-grabbing the same item must not show the hint again before 20 s; a
        // second hint appears by 21.5 s.
        Player.physGrabber.Release();
        Player.physGrabber.Grab(item.physGrabObject);
        Engine.Run(15f);
        Assert.Single(SemiFunc.FocusTexts, t => t.StartsWith("Seized! Shake it hard"));
        Engine.Run(6f);
        Assert.Equal(2, SemiFunc.FocusTexts.Count(t => t.StartsWith("Seized! Shake it hard")));
    }

    [Fact]
    public void ShakingThatStopsDecaysBeforeTheSealTears()
    {
        var item = SealedBeyondABarrier(Vector3.back);
        // Two 1.2 s bursts of shaking, 8 s apart, don't tear the seal, so the shake progress
        // decays instead of simply adding up.
        Player.physGrabber.Shake(0.15f);
        Engine.Run(1.2f);
        Player.physGrabber.Shake(0f);
        Engine.Run(8f);
        Player.physGrabber.Shake(0.15f);
        Engine.Run(1.2f);
        Assert.True(Seals.IsSealed(item.physGrabObject));
    }

    [Fact]
    public void TwoHoldersStandingStillWinATug()
    {
        var item = Stamped();
        // A second holder 0.5 m to the side grabs the item too. With two holders standing still he
        // loses on time, unlike the lone holder in J10.
        var mate = PlayerAvatar.Create("Mate", Player.transform.position + Vector3.right * 0.5f, false);
        Face(mate, Body(Ai));
        mate.physGrabber.Grab(item.physGrabObject);
        Tug();
        Engine.Run(3.2f);
        Assert.True(Logged("Tug lost (time"));
    }
}
