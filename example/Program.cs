// The host: plays the game, whose first scene is loaded when the loader starts, and BepInEx, which
// adds the plugin to a game object. It then steps the engine's frames through simulated seconds so
// that the plugin's main loop runs its rounds, and prints what the game's text shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DiscountyThai;
using Storie.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Yarn.Unity;

static class Program
{
    static void Main(string[] args)
    {
        // The game's fonts: a dynamic one, loaded first, with an old static Thai font that holds
        // standard Thai and the presentation forms as its fallback.
        var gameFont = new TMP_FontAsset("Game SDF", AtlasPopulationMode.Dynamic);
        var thai = Enumerable.Range(0x0E01, 0x0E4E - 0x0E01 + 1).Concat(Enumerable.Range(0xF700, 27));
        gameFont.fallbackFontAssetTable = new List<TMP_FontAsset>
        {
            new TMP_FontAsset("Old Thai SDF", AtlasPopulationMode.Static, new string(thai.Select(c => (char)c).ToArray()))
        };
        Text("english", gameFont).text = "Hello";
        Text("thai", gameFont).text = "น้ำใจไม่ตื่นเต้น";
        Text("pua-string", gameFont).text = "ที\uF70Aนี\uF70A";
        Text("pua-builder", gameFont).SetText(new StringBuilder("เป\uF712นได\uF70B"));
        Text("pua-chars", gameFont).SetCharArray("ก\uF710บน\uF70Bำ".ToCharArray(), 0, 6);
        for (int i = 0; i < args.Length; i++) Text("arg" + i, gameFont).text = args[i];

        // The game's string tables, dialogue runner and speaker name label.
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
        var en = new StringTable { TableCollectionName = "UI", LocaleIdentifier = new LocaleIdentifier("en") };
        var fr = new StringTable { TableCollectionName = "UI", LocaleIdentifier = new LocaleIdentifier("fr") };
        var entries = new[]
        {
            en.AddEntry(1, "Start game"), en.AddEntry(2, "Day {0}"), en.AddEntry(3, "Options"),
            en.AddEntry(4, "Quit"), fr.AddEntry(1, "Commencer")
        };
        var runner = new GameObject("Dialogue Runner").AddComponent<DialogueRunner>();
        runner.textLanguage = "en";
        runner.lines["intro.1"] = "Welcome, {0}! [select value=\"{0}\" Sam=\"Good to see you again.\" other=\"Nice to meet you.\"]";
        runner.lines["intro.2"] = "See you tomorrow.";
        var dialogue = Text("dialogue", gameFont);
        var label = new GameObject("Name Label").AddComponent<DialogueNameLabelUI>();
        label.label = Text("name", gameFont);

        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Run(8f);
        // Loaded after a few rounds: a second font and a text in it.
        Text("title", new TMP_FontAsset("Title SDF", AtlasPopulationMode.Dynamic)).text = "สวัสดีปีใหม่";
        Run(62f);

        // The first read of an entry does the swap, so each entry is read first through another of the three.
        var reads = new Func<StringTableEntry, string>[]
        {
            e => $"Value '{e.Value}'", e => $"LocalizedValue '{e.LocalizedValue}'",
            e => $"GetLocalizedString '{e.GetLocalizedString(null, new object[] { 3 }, null)}'"
        };
        for (int i = 0; i < entries.Length; i++)
            Console.WriteLine($"entry {entries[i].Table.LocaleIdentifier.Code} UI/{entries[i].KeyId}: " +
                              string.Join(", ", Enumerable.Range(i, 3).Select(r => reads[r % 3](entries[i]))));
        foreach (var id in new[] { "intro.2", "intro.1" })
        {
            dialogue.text = runner.GetLocalizedText(new Line { ID = id, Substitutions = new[] { "Sam" } });
            Console.WriteLine($"line {id}: {dialogue.text}");
        }
        foreach (var id in new[] { "sam", "ghost", "" })
        {
            label.SetNameLabel(id);
            Console.WriteLine($"label '{id}': '{label.label.text}'");
        }

        foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            Console.WriteLine($"text '{t.name}' [{string.Join(",", t.fontFeatures)}]: " + string.Join(" ",
                t.textInfo.characterInfo.Select(c => $"{(int)c.character:X4}@{c.fontAsset?.name}")));
        Console.WriteLine($"global fallbacks: [{Names(TMP_Settings.fallbackFontAssets)}]");
        foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            Console.WriteLine($"font '{f.name}' fallbacks: [{Names(f.fallbackFontAssetTable)}]");
    }

    static string Names(List<TMP_FontAsset> fonts) => string.Join(", ", fonts?.Select(f => f.name) ?? new string[0]);

    static TMP_Text Text(string name, TMP_FontAsset font)
    {
        var t = new GameObject(name).AddComponent<TMP_Text>();
        t.font = font;
        return t;
    }

    // Half-second frames until the clock reaches the given time.
    static void Run(float until)
    {
        while (Time.time < until) Time.StepFrame(0.5f);
    }
}
