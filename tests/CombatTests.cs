/*
 * Tests how he fights back. A hit from a player in front draws a riposte that damages, pushes and
 * slows that player, and a grab makes him angry, so he hits the grabber and then chases. Heavy,
 * fast throws stun him, and death or a kill over a pit leaves an orb. Each scenario opens with
 * Start and Spawn, advances time with Engine.Run, and checks health, state and log lines. The
 * helpers set the source of a hit before calling Hurt, and they place the player 1.5 m from his
 * body along his facing.
 */
using System.Linq;
using Huissier;
using UnityEngine;
using Xunit;
using static World;

public class CombatTests
{
    /// <summary>
    /// Looked up again on every access, so after a fresh Start it reads the EnemyHealth of the
    /// newly spawned Ai and not an old one.
    /// </summary>
    static EnemyHealth Health => Ai.GetComponent<EnemyHealth>();

    static void HurtBy(PlayerAvatar p, int damage)
    {
        // Set before Hurt so that the hit is credited to p when Hurt runs.
        Health.onObjectHurtPlayer = p;
        Health.Hurt(damage, Vector3.zero);
    }

    /// A player 1.5 m in front of him (or behind him) hurts him.
    static void HurtFrom(float side)
    {
        Start();
        Spawn(new Vector3(37f, 0f, 37f), Vector3.forward);
        // A side of 1 puts the player 1.5 m ahead of him along his forward axis, and a side of -1
        // puts the player 1.5 m behind.
        Player.transform.position = Body(Ai) + Ai.transform.forward * (1.5f * side);
        Face(Player, Body(Ai));
        HurtBy(Player, 10);
    }

    [Fact]
    public void J13_HurtFromTheFrontHeSwingsAndFinesFromBehindNothing()
    {
        // From the front, by 0.6 s the player has lost 15 health (100 to 85), taken one impulse
        // and been slowed to a speed multiplier of 0.6. After 4 s more the multiplier is back at
        // 1.
        HurtFrom(1f);
        Engine.Run(0.6f);
        Assert.Equal(85, Player.playerHealth.health);
        Assert.Single(Player.impulses);
        Assert.Equal(0.6f, PlayerController.instance.speedMultiplier);
        Engine.Run(4f);
        Assert.Equal(1f, PlayerController.instance.speedMultiplier);

        // HurtFrom calls Start again, so health is back at 100. Still having 100 and no impulses
        // after 1 s shows that a hit from behind triggers nothing.
        HurtFrom(-1f);
        Engine.Run(1f);
        Assert.Equal(100, Player.playerHealth.health);
        Assert.Empty(Player.impulses);
    }

    [Fact]
    public void SteppingBackDuringTheWindUpDodgesTheSwing()
    {
        HurtFrom(1f);
        // At 0.1 s into the wind-up the player steps back to 3 m. The swing that landed by 0.6 s
        // in J13 must now miss, and he returns to Patrol.
        Engine.Run(0.1f);
        Player.transform.position = Body(Ai) + Ai.transform.forward * 3f;
        Engine.Run(0.8f);
        Assert.Equal(100, Player.playerHealth.health);
        Assert.True(Logged("Riposte -> Patrol"));
    }

    /// The player 1.5 m in front of him grabs him with the beam.
    static void Grabbed(params string[] settings)
    {
        Start(settings);
        Spawn(new Vector3(37f, 0f, 37f), Vector3.forward);
        Player.transform.position = Body(Ai) + Ai.transform.forward * 1.5f;
        Face(Player, Body(Ai));
        // The grab must succeed. After 0.3 s the beam no longer holds him and the angry line has
        // been logged, so every caller starts from an angry state.
        Assert.True(Player.physGrabber.Grab(Ai.transform.parent.GetComponentInChildren<EnemyRigidbody>().physGrabObject));
        Engine.Run(0.3f);
        Assert.False(Player.physGrabber.grabbed);
        Assert.True(Logged("Grabbed by Player: angry."));
    }

    [Fact]
    public void J14_GrabbedHeBreaksFreeHitsTheGrabberAndChasesAtAngrySpeed()
    {
        Grabbed();
        Engine.Run(1f);
        // One second after breaking free he has hit the grabber for 25 (100 to 75).
        Assert.Equal(75, Player.playerHealth.health);
        Player.transform.position = Body(Ai) + Vector3.back * 20f;
        // 0.5 s passes before measuring, so the 1 s sample leaves out the start of the chase. In
        // that second he must cover 4.3 to 4.6 m.
        Engine.Run(0.5f);
        var from = Body(Ai);
        Engine.Run(1f);
        Assert.InRange(Vector3.Distance(from, Body(Ai)), 4.3f, 4.6f);
        Assert.Equal(HuissierAI.State.Angry, Ai.state);
        // Moving the player 30 m farther away ends the anger within 0.2 s, with the shaken-off
        // reason.
        Player.transform.position = Body(Ai) + Vector3.back * 30f;
        Engine.Run(0.2f);
        Assert.True(Logged("Calms down (shaken off)."));
    }

    [Fact]
    public void AngerEndsUnseenPastTheTimeLimitOrWhenTheGrabberCantBeReached()
    {
        Grabbed();
        Engine.Run(1f);
        Player.transform.position = new Vector3(20f, 0f, 37f);
        // The wall at x 24 is 6 m long in z and 3 m high, and it stands between him and the player
        // at x 20. He must stay angry for 4.5 s and calm down within the next second.
        Level.AddBox("Wall", new Vector3(24f, 1.5f, 37f), new Vector3(0.2f, 3f, 6f));
        Engine.Run(4.5f);
        Assert.False(Logged("Calms down"));
        Engine.Run(1f);
        Assert.True(Logged("Calms down (shaken off)."));

        // AngryMaxTime 5 with LoseSightTime 60 isolates the time limit. With the player 8 m away,
        // calming must come between 4.5 and 5.1 s.
        Grabbed("Combat.AngryMaxTime=5", "Combat.LoseSightTime=60");
        Player.transform.position = Body(Ai) + Vector3.back * 8f;
        Engine.Run(4.5f);
        Assert.False(Logged("Calms down"));
        Engine.Run(0.6f);
        Assert.True(Logged("Calms down (time limit)."));

        Grabbed();
        Engine.Run(1f);
        // The block's top is at 2.5 m (centre 1.25, height 2.5). The player stands on it, so the
        // grabber can't be reached and the anger ends within 4.5 s.
        Level.AddBox("Block", new Vector3(33f, 1.25f, 33f), new Vector3(2f, 2.5f, 2f));
        Player.transform.position = new Vector3(33f, 2.5f, 33f);
        Engine.Run(4.5f);
        Assert.True(Logged("Calms down (can't reach)."));
    }

    static ValuableObject Throw(float mass, float speed, Vector3 at)
    {
        // The valuable starts 1 m to the left of at and is given a rightward velocity, so it flies
        // into that point.
        var v = ValuableObject.Create("Thrown", 100f, at + Vector3.left, mass);
        v.physGrabObject.rb.linearVelocity = Vector3.right * speed;
        return v;
    }

    [Fact]
    public void J15_AHeavyFastThrowStunsHimAndLighterOrSlowerOnesDoNot()
    {
        Start();
        Spawn(new Vector3(37.5f, 0f, 37.5f), Vector3.forward);
        // Neither 1 kg at 6 m/s nor 4 kg at 2 m/s may stun him. The second throw starts 0.01 m
        // behind the first so the two bodies don't start at the same point.
        Throw(1f, 6f, Body(Ai) + Vector3.up * 0.8f);
        Throw(4f, 2f, Body(Ai) + Vector3.up * 0.8f + Vector3.back * 0.01f);
        Engine.Run(1f);
        Assert.False(Logged("Stunned by"));
        // Only 4 kg at 6 m/s stuns him. The log line gives the mass and the speed to one decimal.
        Throw(4f, 6f, Body(Ai) + Vector3.up * 0.8f);
        Engine.Run(0.5f);
        Assert.True(Logged("Stunned by Thrown (4.0 kg at 6.0 m/s)"));
        Assert.Equal(HuissierAI.State.Stunned, Ai.state);
        // The stun is still on at 5.2 s and over by 5.7 s, after which he is back in Patrol.
        Engine.Run(5.2f);
        Assert.Equal(HuissierAI.State.Stunned, Ai.state);
        Engine.Run(0.5f);
        Assert.Equal(HuissierAI.State.Patrol, Ai.state);

        var item = Stamped();
        Assert.True(RunUntil(() => Ai.state == HuissierAI.State.Tug, 3f));
        // A throw that lands during a tug grants an appeal on the held item, and the player still
        // holds it.
        Throw(4f, 6f, Body(Ai) + Vector3.up * 0.8f + Vector3.back * 0.3f);
        Engine.Run(0.5f);
        Assert.True(Logged("Appeal on Held Valuable (he was hit during a tug of war)"));
        Assert.Contains(Player.physGrabber, item.physGrabObject.playerGrabbing);
    }

    [Fact]
    public void J16_DeathTearsTheSealsSpillsTheCarriedItemDespawnsAndLeavesTheOrb()
    {
        Start();
        Player.transform.position = new Vector3(2f, 0f, 38f);
        var carried = ValuableObject.Create("Vase", 500f, new Vector3(30f, 0.15f, 30f));
        var other = ValuableObject.Create("Other", 800f, new Vector3(36f, 0.15f, 36f));
        Seals.Apply(other.physGrabObject.photonView.ViewID, 480f, 2f);
        Spawn(new Vector3(28f, 0f, 28f), new Vector3(1f, 0f, 1f));
        Assert.True(RunUntil(() => Ai.state == HuissierAI.State.Carry, 8f));
        Engine.Run(1f);
        // Captured before the kill, because Hurt deactivates the parent. The orb must appear
        // within 0.1 m of this point.
        var at = Ai.transform.parent.Find("Rigidbody").position;
        var enable = Ai.transform.parent.gameObject;
        // Passing true includes inactive children, so particle systems that were disabled before
        // death are checked too.
        var particles = Ai.transform.root.GetComponentsInChildren<ParticleSystem>(true);
        var health = Health;
        health.Hurt(1000, Vector3.zero);

        Assert.False(enable.activeSelf);
        Assert.All(particles, p => Assert.True(p.isPlaying));
        Assert.Contains(Sound.Played, s => s.clip == "bang death");
        Assert.Contains(Sound.Played, s => s.clip == "bowtie spark");
        // Death removes every seal, not only the carried item's one: the seal applied to other at
        // 480 must be gone as well.
        Assert.Empty(Seals.AllSealed());
        Assert.True(carried.GetComponent<Renderer>().enabled);
        // A mass of 1 shows that the spilled item lost the seal's extra mass; J8 shows that
        // sealing sets it to 2.
        Assert.Equal(1f, carried.physGrabObject.rb.mass);
        Assert.Equal("Enemy Valuable - Medium", health.orb.name);
        Assert.True(Vector3.Distance(health.orb.transform.position, at) < 0.1f);
    }

    [Fact]
    public void J16_KilledOverAPitTheOrbAppearsOnSolidFloorAwayFromTheEdge()
    {
        Start();
        Spawn(new Vector3(1f, 0f, 20f), Vector3.forward);
        // The teleport puts him at x -2.5, over the pit, and 0.25 s passes before the kill.
        Ai.GetComponent<Enemy>().EnemyTeleported(new Vector3(-2.5f, 0f, 20f));
        Engine.Run(0.25f);
        var health = Health;
        health.Hurt(1000, Vector3.zero);
        Assert.True(Logged("Killed over a pit: its orb appears on the edge"));
        var orb = health.orb.transform.position;
        // The orb must land on the solid side, with x above 0.9 and height within 0.01 of 0.6. The
        // position is printed if the check fails.
        Assert.True(orb.x > 0.9f && Mathf.Abs(orb.y - 0.6f) < 0.01f, orb.ToString());
    }
}
