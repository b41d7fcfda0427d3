/*
 * Reads the plugin's font and text work off log lines of one shared example run, plus one run
 * without the font file. Thai must be laid out only from the Mali asset, on every path of setting
 * text, with mark features and records kept current.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The jobs on game text, read off one run of the example with two texts from the command line.
public class TextTests
{
    const string Mali = "Mali SDF (DiscountyThai)";
    /// <summary>
    /// Runs once for the whole class; the two extra texts are a Thai word and an empty string.
    /// </summary>
    static readonly string Output = Host.Run(null, null, "ที่นี่", "");

    /// <summary>
    /// Returns the first line with that prefix, with trailing whitespace such as a carriage return
    /// removed; First throws when no line matches.
    /// </summary>
    static string Line(string start) => Output.Split('\n').First(l => l.StartsWith(start)).TrimEnd();

    [Fact]
    public void ThaiFontIsMadeAfterThreeSecondsAndConsultedFirst()
    {
        Assert.Contains("[  3.0s Info   :Discounty Thai] [DiscountyThai] Mali font asset created", Output);
        Assert.Equal($"global fallbacks: [{Mali}]", Line("global fallbacks"));

        // Without the font file, the error is logged at 3 s and again at 61 s, and none of the
        // later work is logged.
        var output = Host.Run(d => File.Delete(Path.Combine(d, "Mali-Regular.ttf")));
        Assert.Contains("[  3.0s Error  :Discounty Thai] font missing", output);
        Assert.Contains("[ 61.0s Error  :Discounty Thai] font missing", output);
        Assert.DoesNotContain("fallback chains", output);
        Assert.DoesNotContain("mark/mkmk", output);
        Assert.DoesNotContain("diag", output);
    }

    [Fact]
    public void EveryFontFallsBackToTheThaiFontFirstAndOldThaiIsDropped()
    {
        Assert.Equal($"font 'Game SDF' fallbacks: [{Mali}]", Line("font 'Game SDF'"));
        Assert.Contains("[  3.0s Info   :Discounty Thai] [DiscountyThai] 'Game SDF': hid 21 Thai/PUA glyphs", Output);
        // The title font is loaded at 8 s and rewired in the round after.
        Assert.Equal($"font 'Title SDF' fallbacks: [{Mali}]", Line("font 'Title SDF'"));
        Assert.Contains("[  9.0s Info   :Discounty Thai] [DiscountyThai] fallback chains updated on 1 font asset(s)", Output);
        // After the 21 glyphs are hidden, Game SDF keeps 4 characters and none of them is Thai or
        // private-use.
        Assert.Contains("diag font 'Game SDF' mode=Dynamic chars=4 thai=0 pua=0", Output);
    }

    [Fact]
    public void ThaiInGameTextIsServedByTheThaiFontOnly()
    {
        // The negative lookahead makes this fail on any 0Exx code point whose owner is not the
        // Mali asset.
        Assert.DoesNotMatch(@"0E\w\w@(?!Mali SDF \(DiscountyThai\))", Output);
        Assert.StartsWith($"text 'arg0' [kern,liga,mark,mkmk]: 0E17@{Mali}", Line("text 'arg0'"));
        Assert.Contains("0048@Game SDF", Line("text 'english'"));
    }

    [Fact]
    public void PresentationFormsAreLaidOutAsStandardThaiOnEveryPath()
    {
        Assert.Equal($"text 'pua-string' [kern,liga,mark,mkmk]: 0E17@{Mali} 0E35@{Mali} 0E48@{Mali} 0E19@{Mali} 0E35@{Mali} 0E48@{Mali}",
            Line("text 'pua-string'"));
        Assert.Contains($"0E47@{Mali} 0E19@{Mali} 0E44@{Mali} 0E14@{Mali} 0E49@{Mali}", Line("text 'pua-builder'"));
        Assert.Contains($"0E31@{Mali} 0E1A@{Mali} 0E19@{Mali} 0E49@{Mali}", Line("text 'pua-chars'"));
    }

    [Fact]
    public void MarkFeaturesReachOldAndNewTexts()
    {
        // Nine texts exist before the start; the title text, made at 8 s, gets them on creation.
        Assert.Single(Regex.Matches(Output, "mark/mkmk enabled"));
        Assert.Contains("[  3.0s Info   :Discounty Thai] [DiscountyThai] mark/mkmk enabled on 9 text component(s)", Output);
        // Every text line, whether the text is old or new, lists all four features in this order.
        Assert.All(Regex.Matches(Output, @"^text '.*?' \[(.*?)\]", RegexOptions.Multiline),
            m => Assert.Equal("kern,liga,mark,mkmk", m.Groups[1].Value));
        Assert.Contains("diag: getFontFeaturesAtRuntime=True", Output);
    }

    [Fact]
    public void MarkRecordsAreRebuiltWhenTheThaiFontGrows()
    {
        // With b bases and m marks the records number b×m and m×(m−1). 30 gives 6 marks, so 19
        // glyphs are 13 bases (78 = 13×6) and 22 glyphs are 16 bases (96 = 16×6).
        Assert.Contains("[  7.0s Info   :Discounty Thai] [DiscountyThai] diag: ThaiFont glyphs=19 markToBase=78 markToMark=30", Output);
        Assert.Contains("[ 21.0s Info   :Discounty Thai] [DiscountyThai] diag: ThaiFont glyphs=22 markToBase=96 markToMark=30", Output);
    }

    [Fact]
    public void DiagnosticsReportAtRoundsThreeTenAndThirty()
    {
        // The times fit rounds two seconds apart starting at 3 s: round 3 at 7 s, round 10 at 21
        // s, round 30 at 61 s.
        var rounds = Regex.Matches(Output, @"\[ *(\S+)s Info   :Discounty Thai\] \[DiscountyThai\] diag: 0 Thai text component\(s\) not using");
        Assert.Equal(new[] { "7.0", "21.0", "61.0" }, rounds.Select(m => m.Groups[1].Value));
        Assert.Contains($"diag   '{Mali}' Thai entries owned by [{Mali}] src=Mali-Regular", Output);
        Assert.Contains($"obj=pua-chars 'กับน้ำ' raw=E01 glyphsFrom=[{Mali}/E01,{Mali}/E31,{Mali}/E1A]", Output);
        Assert.DoesNotContain("FOREIGN", Output);
    }
}
