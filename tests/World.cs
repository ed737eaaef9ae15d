using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Huissier;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The game's and the loader's part for the tests: a fresh start, the plug-in loaded, a plain
/// level with the local player at its centre.
internal static class World
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "huissier-tests", "BepInEx");
    internal static string ConfigFile => Path.Combine(Root, "config", Plugin.GUID + ".cfg");
    internal static LevelGenerator Level;
    internal static PlayerAvatar Player;

    // The storage add-on is loaded before any plug-in looks for it, as BepInEx loads it first.
    [ModuleInitializer]
    internal static void LoadAddOn() => RuntimeHelpers.RunClassConstructor(typeof(InternalRevenueStorage.Components.StorageComponent).TypeHandle);

    /// A fresh config holding these settings ("Section.Key=value"), then Load.
    internal static void Start(params string[] settings)
    {
        BepInEx.Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllLines(ConfigFile, settings.Select(s => s.Split('.', 2)).GroupBy(s => s[0])
            .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(s => s[1]))));
        Load();
    }

    /// The game starts, the loader loads the plug-in, and a plain level is laid out.
    internal static void Load()
    {
        Engine.Reset();
        lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
        Game.Start();
        Chainloader.Start(typeof(Plugin).Assembly);
        Level = LevelGenerator.CreatePlain();
        Player = PlayerAvatar.Create("Player", new Vector3(20f, 0f, 20f));
    }

    /// A multiplayer game in which another player is the host and this peer a client.
    internal static Photon.Realtime.Player JoinAsClient()
    {
        GameManager.gameMode = 1;
        var host = new Photon.Realtime.Player(9, "Host");
        Photon.Pun.PhotonNetwork.SetMasterClient(host);
        return host;
    }

    internal static bool Logged(string text) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(text)); }

    internal static HuissierAI Ai => Object.FindObjectOfType<HuissierAI>();
    internal static HuissierAI[] All => Object.FindObjectsOfType<HuissierAI>();

    /// The Huissier spawned by REPOLib where the plug-in's own spawns put him, facing that way,
    /// once his 1.6 s Spawn state is over.
    internal static HuissierAI Spawn(Vector3 position, Vector3 facing)
    {
        HuissierAI.SkipTeleportUntil = Time.time + 5f;
        REPOLib.Modules.Enemies.SpawnEnemy(Plugin.Setup, position, Quaternion.LookRotation(facing), false);
        Engine.Run(1.7f);
        return Ai;
    }

    /// A valuable in the player's beam.
    internal static ValuableObject Held(float value, PlayerAvatar by = null, float mass = 1f)
    {
        by = by ? by : Player;
        var v = ValuableObject.Create("Held Valuable", value, by.physGrabber.HoldPoint, mass);
        Assert.True(by.physGrabber.Grab(v.physGrabObject));
        return v;
    }

    internal static void Face(PlayerAvatar p, Vector3 toward) =>
        p.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(toward - p.transform.position, Vector3.up));

    internal static Vector3 Body(HuissierAI ai) => ai.transform.position;

    internal static bool RunUntil(System.Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 1f / 60f) Engine.Step();
        return done();
    }

    /// The player 2 m in front of him holds a valuable that he stamps; he then reaches for it.
    internal static ValuableObject Stamped(params string[] settings)
    {
        Start(settings);
        Face(Player, new Vector3(20f, 0f, 17f));
        var item = Held(1000f);
        Spawn(new Vector3(20f, 0f, 18f), Vector3.forward);
        Assert.True(RunUntil(() => item.dollarValueCurrent < 1000f, 5f));
        return item;
    }

    internal static bool Shown(string text) => SemiFunc.FocusTexts.Any(t => t.Contains(text));
}
