/*
 * Runs the example host and checks the start-up log and the config file it writes. A second run
 * deletes the dialogue file first and expects just a warning, with the font still created.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginStartsInTheHostAndWritesItsConfig()
    {
        string config = null;
        // The callback gets the run's directory. The file name is the plugin GUID plus .cfg, as
        // the plugin base class builds it.
        var output = Host.Run(inspect: d =>
            config = File.ReadAllText(Path.Combine(d, "BepInEx", "config", "selbevik.discounty.thai.cfg")));
        Assert.Contains("patches applied", output);
        Assert.Contains("loaded 3 Thai lines from th.json (replacing locale 'en')", output);
        Assert.Contains("loaded 2 Thai dialogue lines from th_yarn.json", output);
        Assert.Contains("[  3.0s Info   :Discounty Thai] [DiscountyThai] Mali font asset created", output);
        Assert.Contains("ReplaceLocale = en", config);
    }

    [Fact]
    public void MissingDialogueFileIsOnlyAWarning()
    {
        var output = Host.Run(d => File.Delete(Path.Combine(d, "th_yarn.json")));
        Assert.Contains("Warning:Discounty Thai] th_yarn.json missing - dialogue stays English", output);
        Assert.Contains("Mali font asset created", output);
    }
}
