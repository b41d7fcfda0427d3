/*
 * Checks from the example's log that entries of the configured locale read as Thai through every
 * accessor, and that dialogue and speaker names are translated. It also checks that another locale
 * or a malformed th.json leaves the rest untouched.
 */
using System.IO;
using Xunit;

// String tables, dialogue lines and speaker names, read off runs of the example.
public class TranslationTests
{
    static readonly string Output = Host.Run();

    [Fact]
    public void StringTableEntriesOfTheLocaleReadAsThai()
    {
        // The three accessors come in a different order on each line, so each one is read first
        // somewhere.
        Assert.Contains("entry en UI/1: Value 'เริ่มเกม', LocalizedValue 'เริ่มเกม', GetLocalizedString 'เริ่มเกม'", Output);
        // The {0} placeholder stays in Value and LocalizedValue; only GetLocalizedString fills it,
        // with 3.
        Assert.Contains("entry en UI/2: LocalizedValue 'วันที่ {0}', GetLocalizedString 'วันที่ 3', Value 'วันที่ {0}'", Output);
        Assert.Contains("entry en UI/3: GetLocalizedString 'ตั้งค่า', Value 'ตั้งค่า', LocalizedValue 'ตั้งค่า'", Output);
        // UI/4 has no Thai text and fr is not the replaced locale, so both keep their own text.
        Assert.Contains("entry en UI/4: Value 'Quit', LocalizedValue 'Quit', GetLocalizedString 'Quit'", Output);
        Assert.Contains("entry fr UI/1: LocalizedValue 'Commencer', GetLocalizedString 'Commencer', Value 'Commencer'", Output);
    }

    [Fact]
    public void DialogueLinesComeBackInThaiWithSubstitutionAndSelection()
    {
        Assert.Contains("line intro.1: ยินดีต้อนรับ Sam! ดีใจที่ได้พบกันอีก\n", Output);
        Assert.Contains("line intro.2: See you tomorrow.\n", Output);
    }

    [Fact]
    public void SpeakerNamesShowInThai()
    {
        Assert.Contains("label 'sam': 'แซม'", Output);
        // A name without a Thai entry is kept as is, and an empty label stays empty.
        Assert.Contains("label 'ghost': 'ghost'", Output);
        Assert.Contains("label '': ''", Output);
    }

    [Fact]
    public void OnlyTheConfiguredLocaleIsReplaced()
    {
        // The config is written before the plugin starts, in the section and key form the config
        // reader parses, so fr is replaced instead of en.
        var output = Host.Run(d =>
        {
            Directory.CreateDirectory(Path.Combine(d, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(d, "BepInEx", "config", "selbevik.discounty.thai.cfg"),
                "[General]\nReplaceLocale = fr\n");
        });
        Assert.Contains("loaded 3 Thai lines from th.json (replacing locale 'fr')", output);
        Assert.Contains("entry fr UI/1: LocalizedValue 'เริ่มเกม'", output);
        Assert.Contains("entry en UI/1: Value 'Start game'", output);
        Assert.Contains("line intro.1: Welcome, Sam! Good to see you again.\n", output);
        Assert.Contains("label 'sam': 'sam'", output);
    }

    [Fact]
    public void ANonNumericKeyStopsLoadingAndKeepsEarlierTables()
    {
        // The Menu table's non-numeric key throws FormatException. UI/1 from the earlier UI table
        // is already applied, while UI/2, absent from this file, stays English.
        var output = Host.Run(d => File.WriteAllText(Path.Combine(d, "th.json"),
            "{\"UI\": {\"1\": \"เริ่มเกม\"}, \"Menu\": {\"start\": \"x\"}}"));
        Assert.Contains("Error  :Discounty Thai] load th.json: System.FormatException", output);
        Assert.DoesNotContain("Thai lines from th.json", output);
        Assert.Contains("entry en UI/1: Value 'เริ่มเกม'", output);
        Assert.Contains("entry en UI/2: LocalizedValue 'Day {0}', GetLocalizedString 'Day 3'", output);
    }
}
