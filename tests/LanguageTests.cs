/*
 * Tests language choice. A configured language, or on Auto the game's selected locale, drives his
 * name and messages. Lang.Normalize maps codes onto the supported set, and a missing or broken
 * translation falls back to English.
 */
using Huissier;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using static World;

public class LanguageTests
{
    /// <summary>
    /// Passing true finds the EnemyParent even when it is inactive.
    /// </summary>
    static string Name => Ai.GetComponentInParent<EnemyParent>(true).enemyName;

    [Fact]
    public void J17_TheNameAndMessagesFollowTheConfiguredOrTheGamesLanguage()
    {
        Stamped("Language.Language=de");
        Assert.Equal("Gerichtsvollzieher", Name);
        Assert.True(Shown("Gepfändet! Schüttle es kräftig"));

        Start();
        // With no language configured, the game's locale decides. The name follows a locale change
        // within 1.2 s, without a respawn.
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh-TW");
        Spawn(new Vector3(10f, 0f, 10f), Vector3.forward);
        Engine.Run(1f);
        Assert.Equal("執行官", Name);
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("nl-NL");
        Engine.Run(1.2f);
        Assert.Equal("Bailiff", Name);
    }

    /// <summary>
    /// Underscores, any letter case and regional variants are accepted. An unknown code or null
    /// gives en.
    /// </summary>
    [Theory]
    [InlineData("zh_TW", "zh-Hant")]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("es-MX", "es-419")]
    [InlineData("es-ES", "es")]
    [InlineData("pt-PT", "pt")]
    [InlineData("PT_br", "pt-BR")]
    [InlineData("uk-UA", "uk")]
    [InlineData("x", "en")]
    [InlineData(null, "en")]
    public void NormalizeMapsLanguageCodesToTheTwentyOne(string code, string expected) =>
        Assert.Equal(expected, Lang.Normalize(code));

    [Fact]
    public void AMissingOrBrokenTranslationFallsBackToEnglish()
    {
        Start("Language.Language=fr");
        Engine.Run(1.1f);
        var shake = Lang.Messages["shake"];
        var appeal = Lang.Messages["appeal"];
        // Messages is shared static data, so the original entries are saved and restored in
        // finally; otherwise the broken values would leak into later tests.
        string fr = shake["fr"], frAppeal = appeal["fr"];
        try
        {
            shake["fr"] = "";
            // "{1}" refers to a second argument that M("appeal", 25) doesn't supply, so the French
            // format fails and the English text with 25 is returned.
            appeal["fr"] = "{1}";
            Assert.StartsWith("Seized!", Lang.M("shake"));
            Assert.Equal("Appeal: the Bailiff leaves this item alone for 25 s", Lang.M("appeal", 25));
        }
        finally { shake["fr"] = fr; appeal["fr"] = frAppeal; }
    }
}
