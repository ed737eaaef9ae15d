/*
 * Tests the seizure. The archives marker sits at the level point farthest from the truck, and he
 * picks the most valuable reachable free item. He inspects a holder before stamping the held item
 * down to 60% of its value, and he confiscates free items and carries them to the archives.
 * Walking and inspecting also drive his legs, footsteps and eyes. TargetRuleTests checks how a
 * sealed item ranks against an unsealed one.
 */
using System.Linq;
using Huissier;
using UnityEngine;
using Xunit;
using static World;

public class SeizureTests
{
    [Fact]
    public void J6_ArchivesAreTheLevelPointFarthestFromTheTruckMarkedOnTheFloor()
    {
        Start();
        Spawn(new Vector3(10f, 0f, 30f), Vector3.forward);
        var marker = GameObject.Find("Huissier Archives");
        // The marker must lie within 1 mm of (37.5, 0.012, 37.5) and use the seal mesh.
        Assert.True(Vector3.Distance(new Vector3(37.5f, 0.012f, 37.5f), marker.transform.position) < 0.001f);
        Assert.Equal(PrefabBuilder.SealMesh, marker.GetComponent<MeshFilter>().sharedMesh);
    }

    [Fact]
    public void J7_WalksToTheMostValuableFreeItemSkippingOneOutOfReach()
    {
        Start();
        Player.transform.position = new Vector3(2f, 0f, 38f);
        var cheap = ValuableObject.Create("Cheap", 300f, new Vector3(12f, 0.15f, 20f));
        ValuableObject.Create("Dear", 500f, new Vector3(28f, 0.15f, 20f));
        // The shelf's top is at 3.4 m (centre 3.3, height 0.2), and High rests on it at 3.55, out
        // of reach.
        Level.AddBox("Shelf", new Vector3(22f, 3.3f, 26f), new Vector3(1f, 0.2f, 1f));
        var high = ValuableObject.Create("High", 900f, new Vector3(22f, 3.55f, 26f));
        var ai = Spawn(new Vector3(20f, 0f, 20f), Vector3.forward);

        Engine.Run(6f);
        // Dear (500) beats Cheap (300). High (900) is skipped, so neither High nor Cheap gets
        // stamped.
        Assert.True(World.Logged("Patrol -> Stamp (item: Dear)"), "the dearer reachable item comes next");
        Assert.Equal(900f, high.dollarValueCurrent);
        Assert.Equal(300f, cheap.dollarValueCurrent);
    }

    [Fact]
    public void J8_InspectsAHolderThenStampsTheHeldItem()
    {
        Start();
        Face(Player, new Vector3(20f, 0f, 17f));
        var item = Held(1000f);
        Spawn(new Vector3(20f, 0f, 18f), Vector3.forward);
        // Inspect begins within 0.5 s. The value is still 1000 at 2.5 s and has been stamped by
        // 4.5 s.
        Engine.Run(0.5f);
        Assert.Equal(HuissierAI.State.Inspect, Ai.state);
        Engine.Run(2f);
        Assert.Equal(1000f, item.dollarValueCurrent);
        Engine.Run(2f);

        // Stamping 1000 leaves 600 and sets the mass to 2. It also adds a seal tag, reports the
        // 400 lost, plays both sounds and shakes the camera.
        Assert.Equal(600f, item.dollarValueCurrent);
        Assert.Equal(2f, item.physGrabObject.rb.mass);
        Assert.NotNull(Object.FindObjectOfType<SealTag>());
        Assert.Contains(400, WorldSpaceUIParent.instance.valuesLost);
        Assert.Contains(Sound.Played, s => s.clip == "slow walker impact");
        Assert.Contains(Sound.Played, s => s.clip == "haul decrease");
        Assert.True(GameDirector.instance.CameraShake.shakes > 0);
    }

    [Fact]
    public void J8_NoGazeThroughAWallOrBehindHisBack()
    {
        Start();
        Face(Player, new Vector3(20f, 0f, 17f));
        var item = Held(1000f);
        // He stands at z 17.5 facing +z, and the wall at z 18.5 blocks his gaze, so nothing is
        // stamped.
        Level.AddBox("Wall", new Vector3(20f, 1.5f, 18.5f), new Vector3(4f, 3f, 0.2f));
        Spawn(new Vector3(20f, 0f, 17.5f), Vector3.forward);
        Engine.Run(5f);
        Assert.Equal(1000f, item.dollarValueCurrent);

        Start();
        Face(Player, new Vector3(20f, 0f, 17f));
        item = Held(1000f);
        Level.AddBox("Wall", new Vector3(20f, 1.5f, 16.5f), new Vector3(4f, 3f, 0.2f));
        ValuableObject.Create("Dearer", 3000f, new Vector3(20f, 0.15f, 15f));
        // Now he faces -z, toward a wall at z 16.5 with a dearer item beyond it. He must not go to
        // Inspect, and the held item keeps 1000.
        Spawn(new Vector3(20f, 0f, 17.5f), Vector3.back);
        Engine.Run(5f);
        Assert.NotEqual(HuissierAI.State.Inspect, Ai.state);
        Assert.Equal(1000f, item.dollarValueCurrent);
    }

    [Fact]
    public void J9_StampsConfiscatesCarriesAndDepositsAFreeItem()
    {
        Start();
        Player.transform.position = new Vector3(2f, 0f, 38f);
        var item = ValuableObject.Create("Vase", 500f, new Vector3(30f, 0.15f, 30f));
        var ai = Spawn(new Vector3(28f, 0f, 28f), new Vector3(1f, 0f, 1f));
        // Within 4 s the free 500 vase is stamped to 300. 0.4 s later he is carrying it, and it is
        // hidden with its collider off.
        Engine.Run(4f);
        Assert.Equal(300f, item.dollarValueCurrent);
        Engine.Run(0.4f);
        Assert.Equal(HuissierAI.State.Carry, ai.state);
        Assert.False(item.GetComponent<Renderer>().enabled || item.GetComponent<Collider>().enabled);

        Engine.Run(8f);
        Assert.True(World.Logged("Deposit -> Patrol"));
        Assert.True(item.GetComponent<Renderer>().enabled && item.GetComponent<Collider>().enabled);
        // After the deposit the vase is visible again and within 2.5 m of the archives point from
        // J6.
        Assert.True(Vector3.Distance(item.transform.position, new Vector3(37.5f, 0f, 37.5f)) < 2.5f);
        Engine.Run(3f);
        Assert.Equal(HuissierAI.State.Patrol, ai.state);
        // Exactly one confiscation line is logged for the vase.
        Assert.Single(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("Confiscated Vase"));
    }

    [Fact]
    public void J20_WalkingSwingsTheLegsWithFootstepsAndInspectingBrightensTheEyes()
    {
        Start();
        Player.transform.position = new Vector3(2f, 0f, 38f);
        var ai = Spawn(new Vector3(10f, 0f, 10f), Vector3.forward);
        Engine.Run(1f);
        var thigh = ai.transform.parent.Find("Visuals/HuissierModel").GetComponentsInChildren<Transform>().First(t => t.name == "thigh_l");
        Assert.True(Quaternion.Angle(Quaternion.identity, thigh.localRotation) > 5f);
        Assert.Contains(Sound.Played, s => s.clip == "hunter footstep");
        var eye = ai.transform.parent.GetComponentInChildren<Light>();
        Assert.True(eye.intensity < 1f);
        // A teleport mid-stride (half a stride cycle off) is no step: no footstep on that frame.
        Sound.Played.Clear();
        // The jump is 0.85 × 21 = 17.85 m ahead, and the single step after it must play no
        // footstep.
        ai.GetComponent<Enemy>().EnemyTeleported(Body(ai) + ai.transform.forward * 0.85f * 21f);
        Engine.Step();
        Assert.DoesNotContain(Sound.Played, s => s.clip == "hunter footstep");

        // A player 2 m in front holding an item makes him inspect. His eye light rises above 1.5,
        // having been below 1 while patrolling.
        Player.transform.position = Body(ai) + ai.transform.forward * 2f;
        Face(Player, Body(ai));
        Held(1000f);
        Engine.Run(2f);
        Assert.Equal(HuissierAI.State.Inspect, ai.state);
        Assert.True(eye.intensity > 1.5f);
    }
}

public class TargetRuleTests
{
    /// <summary>
    /// Seized is sealed at 400 and Plain is worth 900. Since 900 is less than 2.5 × 400 = 1000, the
    /// sealed item wins and is confiscated within 5 s.
    /// </summary>
    [Fact]
    public void ASealedItemOutranksAnUnsealedOneWorthLessThanTwoAndAHalfTimesIt()
    {
        World.Start();
        World.Player.transform.position = new Vector3(2f, 0f, 38f);
        var seized = ValuableObject.Create("Seized", 1000f, new Vector3(12f, 0.15f, 20f));
        ValuableObject.Create("Plain", 900f, new Vector3(28f, 0.15f, 20f));
        Seals.Apply(seized.physGrabObject.photonView.ViewID, 400f, 2f);
        World.Spawn(new Vector3(20f, 0f, 20f), Vector3.forward);
        Engine.Run(5f);
        Assert.True(World.Logged("Confiscated Seized"));
    }
}
