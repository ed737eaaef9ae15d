/*
 * Tests how he enters a level. A pool weight puts him into the difficulty-2 draw, and a weight of
 * zero removes him. A bonus roll adds a host-only copy about four seconds after generation, far
 * from players. A debug key spawns or moves a single copy in front of the host, and a drawn copy
 * is moved away from players and patrols once its spawn time ends.
 */
using System.Linq;
using Huissier;
using UnityEngine;
using Xunit;
using static World;

public class SpawnTests
{
    static EnemySetup Vanilla()
    {
        // Builds a competing setup with a rarity chance of 100, so the draw has another candidate
        // besides his.
        var s = ScriptableObject.CreateInstance<EnemySetup>();
        s.name = "Enemy - Hunter";
        s.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        s.rarityPreset.chance = 100f;
        return s;
    }

    [Fact]
    public void J3_PoolWeightPutsItInTheDrawAndZeroStripsIt()
    {
        Start();
        var director = EnemyDirector.instance;
        Assert.Equal(100f, Plugin.Setup.rarityPreset.chance);
        director.enemiesDifficulty2.Add(Vanilla());
        // Over 20 draws with both setups in the list, his must be picked at least once.
        Assert.Contains(Enumerable.Range(0, 20).Select(_ => { director.AmountSetup(); return director.enemyList[0]; }), s => s == Plugin.Setup);

        Start("Spawn.PoolWeight=0");
        director = EnemyDirector.instance;
        director.enemiesDifficulty2.Add(Vanilla());
        // With pool weight 0 he is never drawn in 20 tries, he is absent from all three difficulty
        // lists, and a generated level has no Ai.
        for (int i = 0; i < 20; i++) { director.AmountSetup(); Assert.NotEqual(Plugin.Setup, director.enemyList[0]); }
        Assert.DoesNotContain(Plugin.Setup, director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3));
        Level.Generate();
        Engine.Run(1f);
        Assert.Null(Ai);
    }

    [Fact]
    public void J4_BonusCopyComesFourSecondsAfterGenerationFarFromPlayersOnlyForTheHost()
    {
        // Pool weight 0 leaves the bonus roll as the only source. There is nothing at 3.9 s and a
        // copy by 5.1 s.
        Start("Spawn.BonusChance=100", "Spawn.PoolWeight=0");
        Level.Generate();
        Engine.Run(3.9f);
        Assert.Null(Ai);
        Engine.Run(1.2f);
        // His body sits 0.1 m above the chosen path point. That point must not be the truck and
        // must be at least 15 m from the player.
        var point = Level.LevelPathPoints.Single(p => Vector3.Distance(p.transform.position + Vector3.up * 0.1f, Body(Ai)) < 0.01f);
        Assert.False(point.Truck);
        Assert.True(Vector3.Distance(point.transform.position, Player.transform.position) >= 15f);

        Start("Spawn.BonusChance=0", "Spawn.PoolWeight=0");
        Level.Generate();
        Engine.Run(6f);
        Assert.Null(Ai);

        // With the pool active as well, exactly one copy exists, not two.
        Start("Spawn.BonusChance=100");
        Level.Generate();
        Engine.Run(6f);
        Assert.Single(All);

        Start("Spawn.BonusChance=100", "Spawn.PoolWeight=0");
        // A client never rolls the bonus.
        JoinAsClient();
        Level.Generate();
        Engine.Run(6f);
        Assert.Null(Ai);
    }

    [Fact]
    public void J5_SpawnKeyBringsOneHuissierInFrontOfTheHost()
    {
        Start("Debug.EnableSpawnKey=true", "Spawn.PoolWeight=0");
        Level.Generate();
        Input.Press(KeyCode.F11);
        Engine.Step();
        var ai = Ai;
        // He appears 3 m in front of the player and 0.2 m up, facing the player.
        var front = Player.transform.position + Player.transform.forward * 3f + Vector3.up * 0.2f;
        Assert.True(Vector3.Distance(front, Body(ai)) < 0.01f);
        Assert.True(Vector3.Dot(ai.transform.forward, -Player.transform.forward) > 0.99f);

        Engine.Run(3f);
        // A second press moves the same instance instead of adding one. With the player at (5, 0,
        // 5) facing +z, he lands at (5, 0.2, 8).
        Player.transform.position = new Vector3(5f, 0f, 5f);
        Input.Press(KeyCode.F11);
        Engine.Step();
        Assert.Same(ai, Ai);
        Assert.Single(All);
        Assert.True(Vector3.Distance(new Vector3(5f, 0.2f, 8f), Body(ai)) < 0.01f);

        Start("Debug.EnableSpawnKey=true", "Spawn.PoolWeight=0");
        // Outside a level, on a client, or with the key setting left off, F11 spawns nothing; the
        // first two cases log why.
        Level.isLevel = false;
        Input.Press(KeyCode.F11);
        Engine.Step();
        Assert.Null(Ai);
        Assert.True(Logged("[Debug] Spawn key only works inside a level."));

        Start("Debug.EnableSpawnKey=true");
        JoinAsClient();
        Input.Press(KeyCode.F11);
        Engine.Step();
        Assert.Null(Ai);
        Assert.True(Logged("[Debug] Only the host can spawn the Huissier."));

        Start();
        Input.Press(KeyCode.F11);
        Engine.Step();
        Assert.Null(Ai);
    }

    [Fact]
    public void J6_ADrawnHuissierIsTeleportedFarFromThePlayersThenPatrolsAfterSpawn()
    {
        Start();
        Level.Generate();
        var ai = Ai;
        Assert.True(Vector3.Distance(Body(ai), Player.transform.position) >= 15f);
        // The Spawn state is still on at 1.55 s and gives way to Patrol by 1.65 s.
        Engine.Run(1.55f);
        Assert.Equal(HuissierAI.State.Spawn, ai.state);
        Engine.Run(0.1f);
        Assert.Equal(HuissierAI.State.Patrol, ai.state);
    }

    [Fact]
    public void EachNewLevelGetsItsOwnBonusRoll()
    {
        Start("Spawn.BonusChance=100", "Spawn.PoolWeight=0");
        Level.Generate();
        Engine.Run(5f);
        // Destroying his root and the level, followed by one step, clears him. A new plain level
        // must then roll the bonus again.
        Object.Destroy(Ai.transform.root.gameObject);
        Object.Destroy(Level.gameObject);
        Engine.Step();
        Assert.Null(Ai);
        LevelGenerator.CreatePlain().Generate();
        Engine.Run(5f);
        Assert.NotNull(Ai);
    }

    [Fact]
    public void NoBonusCopyWhenEveryPointIsNearAPlayer()
    {
        Start("Spawn.BonusChance=100", "Spawn.PoolWeight=0");
        // A guest on every non-truck point leaves no point far from all players. After 31 s he is
        // still absent and the skip is logged.
        foreach (var p in Level.LevelPathPoints.Where(p => !p.Truck)) PlayerAvatar.Create("Guest", p.transform.position, false);
        Level.Generate();
        Engine.Run(31f, 0.1f);
        Assert.Null(Ai);
        Assert.True(Logged("No spawn spot, skipped."));
    }

    [Fact]
    public void TheSpawnKeyIgnoresASecondPressWithinThreeQuartersOfASecond()
    {
        Start("Debug.EnableSpawnKey=true", "Spawn.PoolWeight=0");
        Input.Press(KeyCode.F11);
        Engine.Step();
        // Presses on two consecutive steps produce only one spawn log line.
        Input.Press(KeyCode.F11);
        Engine.Step();
        Assert.Single(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("[Debug] Huissier"));
    }
}
