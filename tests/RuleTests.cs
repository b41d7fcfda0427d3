/*
 * Calls the plugin's static helpers directly, then applies every Harmony patch in its assembly and
 * checks that a character-array text rewrites only the requested slice of the caller's array.
 */
using System.Collections.Generic;
using System.Linq;
using DiscountyThai;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

// The rules the text jobs rest on, called in this process.
public class RuleTests
{
    [Fact]
    public void PresentationFormsMapToStandardThai()
    {
        Assert.Equal("ฐิ่ญ็ฺ", Plugin.Normalize("\uF700\uF701\uF70A\uF70F\uF712\uF71A"));
        // Every code point from F700 to F71A, 27 in all, lands in the range 0E01 to 0E4E.
        Assert.All(Enumerable.Range(0xF700, 27), c => Assert.InRange(Plugin.MapPua((char)c), '\u0E01', '\u0E4E'));
        Assert.Equal("a\uF71B", Plugin.Normalize("a\uF71B"));
        Assert.Null(Plugin.Normalize(null));
    }

    [Fact]
    public void ThaiPuaAndZeroWidthSpaceCountAsThai()
    {
        Assert.All(new uint[] { 0x0E00, 0x0E7F, 0xF700, 0xF71A, 0x200B }, u => Assert.True(Plugin.IsThaiOrPua(u)));
        // The first four values each lie one step outside a bound accepted above.
        Assert.All(new uint[] { 0x0DFF, 0x0E80, 0xF6FF, 0xF71B, 'A' }, u => Assert.False(Plugin.IsThaiOrPua(u)));
    }

    [Fact]
    public void MarkFeaturesAreAddedOnce()
    {
        var features = new List<OTL_FeatureTag> { OTL_FeatureTag.kern, OTL_FeatureTag.mark };
        Plugin.EnableMarkFeatures(features);
        // The repeated call adds nothing: mkmk is appended once, after the mark that was already
        // there.
        Plugin.EnableMarkFeatures(features);
        Assert.Equal(new[] { OTL_FeatureTag.kern, OTL_FeatureTag.mark, OTL_FeatureTag.mkmk }, features);
        Plugin.EnableMarkFeatures(null);
    }

    [Fact]
    public void OnlyTheGivenRangeOfACharArrayIsMapped()
    {
        new Harmony("tests").PatchAll(typeof(Plugin).Assembly);
        var text = new GameObject("range").AddComponent<TMP_Text>();
        var chars = "\uF70A\uF70A\uF70A\uF70A".ToCharArray();
        text.SetCharArray(chars, 1, 2);
        Assert.Equal("\uF70A\u0E48\u0E48\uF70A", new string(chars));
        // Start 3 with length 5 runs past the four-element array; only element 3 is mapped, and no
        // exception is raised.
        text.SetCharArray(chars, 3, 5);
        Assert.Equal("\uF70A\u0E48\u0E48\u0E48", new string(chars));
    }
}
