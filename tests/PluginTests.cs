/*
 * Drives the plug-in through the Unity, BepInEx and I2 classes and checks where its Czech texts
 * land. Host starts one plug-in for the whole run, and all tests share it and the static
 * LocalizationManager, so each test that changes state first loads a known CSV with the reload
 * key. Sources carry texts such as "Menu/Start fr", so a French column still showing one was left
 * alone.
 */
using System.IO;
using System.Linq;
using FrosthavenCZ;
using I2.Loc;
using UnityEngine;
using Xunit;

/// <summary>
/// The one plug-in of the test run, started as the game with BepInEx starts it: the config and the
/// CSV are written first, the plug-in comes before the game's texts, and the start-up retry finds
/// the sources. The sources' state right after that is kept for the start test, since later tests
/// write into every source.
/// </summary>
internal static class Host
{
    internal static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    internal static readonly string CsvPath = Path.Combine(Folder, "test.csv");
    /// <summary>
    /// The header names the key column and a CZ column; the start test expects these two rows in
    /// Czech.
    /// </summary>
    internal const string BaseCsv = "key,English,CZ\nMenu/Start,Start,Zacit\nAbilities/Melee,Melee,Na blizko\n";
    internal static readonly string[] AtStart;

    static Host()
    {
        // The config must exist before the plug-in is made, since BaseUnityPlugin's constructor
        // reads it; with ReloadKey F5, F9 is expected to change nothing.
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "cz.modder.frosthaven.cestina.cfg"),
            "[General]\nTargetLanguage = French\nCsvPath = test.csv\n[Dev]\nReloadKey = F5\n");
        File.WriteAllText(CsvPath, BaseCsv);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Application.RunFrame(0.5f);
        // This source never goes through AddSource, so it is not in LocalizationManager.Sources,
        // yet the start test expects Czech in it.
        var asset = new LanguageSourceAsset { mSource = Source("Abilities/Melee") };
        var ui = AddSource("Menu/Start", "Menu/Credits");
        var noFrench = new LanguageSourceData("English", "German");
        noFrench.mTerms.Add(new TermData { Term = "Menu/Start", Languages = new[] { "Start", "Starten" } });
        LocalizationManager.AddSource(noFrench);
        LocalizationManager.CurrentLanguage = "French";
        Application.RunFrame(0.5f);
        AtStart = new[] { ui, asset.mSource, noFrench }
            .Select(s => string.Join("; ", s.mTerms.Select(t => t.Term + "=" + string.Join("/", t.Languages))))
            .ToArray();
    }

    /// <summary>Terms whose texts are the key and the language, e.g. "Menu/Start fr".</summary>
    internal static LanguageSourceData Source(params string[] keys)
    {
        var source = new LanguageSourceData("English", "German", "French");
        foreach (var key in keys)
            source.mTerms.Add(new TermData { Term = key, Languages = new[] { key + " en", key + " de", key + " fr" } });
        return source;
    }

    internal static LanguageSourceData AddSource(params string[] keys)
    {
        var source = Source(keys);
        LocalizationManager.AddSource(source);
        return source;
    }

    /// <summary>Writes the CSV and presses the reload key for one frame.</summary>
    internal static void Load(string csv)
    {
        File.WriteAllText(CsvPath, csv);
        Application.RunFrame(0.1f, KeyCode.F5);
    }

    internal static string[] French(LanguageSourceData source) => source.mTerms.Select(t => t.Languages[2]).ToArray();
}

public class PluginTests
{
    [Fact]
    public void StartWritesCzechIntoTheTargetColumnOfEverySource()
    {
        // Menu/Credits is not in the CSV and keeps its own French text; the source without a
        // French column stays as it was.
        Assert.Equal(new[]
        {
            "Menu/Start=Menu/Start en/Menu/Start de/Zacit; Menu/Credits=Menu/Credits en/Menu/Credits de/Menu/Credits fr",
            "Abilities/Melee=Abilities/Melee en/Abilities/Melee de/Na blizko",
            "Menu/Start=Start/Starten",
        }, Host.AtStart);
    }

    [Fact]
    public void CsvRulesDecideWhatIsApplied()
    {
        // Padded, differently cased header names are still found; a row with no CZ field or a
        // blank one changes nothing, and of two rows with one key the later wins.
        const string rules = " KEY ,English, cz \nRules/A,a,Ano\nRules/Short,x\nRules/Blank,x,  \nRules/Twice,x,Prvni\nRules/Twice,x,Druhy\n";
        Host.Load(rules);
        // This source is added after the load, yet Czech is expected in it.
        Assert.Equal(new[] { "Ano", "Rules/Short fr", "Rules/Blank fr", "Druhy" },
            Host.French(Host.AddSource("Rules/A", "Rules/Short", "Rules/Blank", "Rules/Twice")));

        // A CSV with no CZ column is expected to apply nothing, not even the earlier Ano.
        Host.Load("key,English\nRules/A,a\n");
        Assert.Equal(new[] { "Rules/A fr" }, Host.French(Host.AddSource("Rules/A")));

        Host.Load(rules);
        File.Delete(Host.CsvPath);
        Application.RunFrame(0.1f, KeyCode.F5);
        Assert.Equal(new[] { "Rules/A fr" }, Host.French(Host.AddSource("Rules/A")));
    }

    [Fact]
    public void CzechComesBackAfterALanguageSwitchAndInANewSource()
    {
        Host.Load(Host.BaseCsv);
        var source = Host.AddSource("Menu/Start");
        Assert.Equal(new[] { "Zacit" }, Host.French(source));

        // Each language load writes its own column back to the source's own texts, French's to
        // "Menu/Start fr"; Czech is expected there again anyway.
        LocalizationManager.SetLanguageAndCode("English", "en");
        LocalizationManager.SetLanguageAndCode("French", "fr");
        Assert.Equal(new[] { "Menu/Start en", "Menu/Start de", "Zacit" }, source.mTerms[0].Languages);
    }

    [Fact]
    public void ReloadKeyReadsTheCsvAgain()
    {
        Host.Load(Host.BaseCsv + "Reload/Changed,x,Stare\n");
        var source = Host.AddSource("Reload/Changed", "Reload/Added");
        File.WriteAllText(Host.CsvPath, Host.BaseCsv + "Reload/Changed,x,Nove\nReload/Added,x,Pridano\n");

        // F9 is not the configured reload key, so the rewritten file is not read yet.
        Application.RunFrame(0.1f, KeyCode.F9);
        Assert.Equal(new[] { "Stare", "Reload/Added fr" }, Host.French(source));
        Application.RunFrame(0.1f, KeyCode.F5);
        Assert.Equal(new[] { "Nove", "Pridano" }, Host.French(source));
    }

    [Fact]
    public void UntranslatedRequestsAreSavedToChybejici()
    {
        Host.Load(Host.BaseCsv);
        string file = Path.Combine(Host.Folder, "chybejici.txt");
        File.WriteAllLines(file, new[] { "Earlier/Key" });
        // Only Missing/Term is expected in the file: Menu/Start is in the CSV, the one asked in
        // English does not count, and the $ and upper-case ones are left out.
        LocalizationManager.GetTranslation("Menu/Start");
        LocalizationManager.GetTermTranslation("Missing/Term");
        LocalizationManager.GetTranslation("Damage/$Value");
        LocalizationManager.GetTranslation("MELEE");
        LocalizationManager.CurrentLanguage = "English";
        LocalizationManager.GetTranslation("Other/Language");
        LocalizationManager.CurrentLanguage = "French";

        // A 16-second frame is expected to save the list; a one-second frame after it is not,
        // while Quit saves the term noted since.
        Application.RunFrame(16f);
        Assert.Equal(new[] { "Earlier/Key", "Missing/Term" }, File.ReadAllLines(file));

        LocalizationManager.GetTranslation("Noted/BeforeQuit");
        Application.RunFrame(1f);
        Assert.DoesNotContain("Noted/BeforeQuit", File.ReadAllLines(file));
        Application.Quit();
        Assert.Contains("Noted/BeforeQuit", File.ReadAllLines(file));
    }
}
