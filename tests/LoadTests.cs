/*
 * Tests plugin load and the settings file. Loading builds and registers the prefab, and a
 * generated level yields a patrolling Huissier with no errors. The settings file lists every
 * setting, and values are clamped when the file is read back.
 */
using System.IO;
using Huissier;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void J1_LoadBuildsRegistersAndSpawnsAReadyHuissier()
    {
        World.Start();
        Assert.True(World.Logged("Huissier v1.1.1 loaded: enemy prefab built and registered with REPOLib."));
        Assert.Equal("Enemy - Huissier", Plugin.Prefab.name);
        var model = Plugin.Prefab.transform.Find("Enable/Visuals/HuissierModel");
        // Passing true counts inactive renderers too; the model must have 15 mesh renderers.
        Assert.Equal(15, model.GetComponentsInChildren<MeshRenderer>(true).Length);
        Assert.Equal("hunter footstep", Sounds.Footstep.Sounds[0].name);
        Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty2);

        World.Level.Generate();
        Engine.Run(2f);
        Assert.Equal(HuissierAI.State.Patrol, World.Ai.state);
        Assert.False(World.Logged("hierarchy incomplete"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void J2_SettingsFileHoldsEverySettingAndIsReadBackClamped()
    {
        World.Start();
        var text = File.ReadAllText(World.ConfigFile);
        foreach (var section in new[] { "[Spawn]", "[Combat]", "[Seizure]", "[Language]", "[Debug]" }) Assert.Contains(section, text);
        Assert.Contains("## Hit points.\n# Setting type: Int32\n# Default value: 250\n# Acceptable value range: From 20 to 2000\nHealth = 250", text);
        // Splitting on the marker gives one more piece than there are settings, so this asserts 31
        // settings.
        Assert.Equal(31, text.Split("# Setting type:").Length - 1);

        // Each Replace acts only if the text matches the written default exactly; if a default
        // changes, that edit silently does nothing.
        File.WriteAllText(World.ConfigFile, text.Replace("Health = 250", "Health = 500")
            .Replace("GazeRange = 3", "GazeRange = 50").Replace("Language = Auto", "Language = xx"));
        World.Load();
        Assert.Equal(500, Plugin.CfgHealth.Value);
        // GazeRange 50 comes back clamped to 10 and Language xx reverts to Auto. The in-range
        // Health of 500 is kept and written back to the file.
        Assert.Equal(10f, Plugin.CfgGazeRange.Value);
        Assert.Equal("Auto", Lang.Cfg.Value);
        Assert.Contains("Health = 500", File.ReadAllText(World.ConfigFile));
    }
}
