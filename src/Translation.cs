/*
 * Replaces the game's text with Thai at read time. Translation holds th.json as table collection
 * name, then numeric key id, then text. When a string-table entry of the configured locale is read
 * through any of the three patched accessors, it writes the Thai text into that entry. YarnLines
 * holds th_yarn.json, keyed by line ID or by "speaker:" plus a speaker id, and the last two
 * patches use it for dialogue lines and name labels. A file that is missing or fails to read
 * leaves its table null, and the game's own text is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine.Localization.Pseudo;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Storie.UI;
using Yarn.Unity;

namespace DiscountyThai
{
    // ------------------------------------------------------------------
    // String-table replacement: when an entry of the configured locale
    // (config ReplaceLocale, default "en") is read, its value is replaced
    // with the Thai text from th.json.
    // ------------------------------------------------------------------
    internal static class Translation
    {
        /// <summary>
        /// Table collection name, then key id, then Thai text.
        /// </summary>
        private static Dictionary<string, Dictionary<long, string>> _th;
        private static ConfigEntry<string> _locale;
        /// <summary>
        /// Per-thread re-entry guard. Apply reads e.LocalizedValue, whose getter is patched to call
        /// Apply again, so without this flag the call would recurse.
        /// </summary>
        [ThreadStatic] private static bool _busy;
        private static int _applied;

        internal static void Load(ConfigFile config, string path)
        {
            // Bound before the JSON is read, so IsTargetLocale still works when th.json fails to
            // load.
            _locale = config.Bind("General", "ReplaceLocale", "en",
                "Locale code whose text is replaced with Thai (en = English).");
            try
            {
                var raw = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
                _th = new Dictionary<string, Dictionary<long, string>>();
                int n = 0;
                foreach (var t in raw)
                {
                    var d = new Dictionary<long, string>(t.Value.Count);
                    // Keys must parse as long. A bad key throws and ends the load, leaving in _th
                    // the collections parsed before it.
                    foreach (var e in t.Value) { d[long.Parse(e.Key)] = e.Value; n++; }
                    _th[t.Key] = d;
                }
                Plugin.Log.LogInfo($"[DiscountyThai] loaded {n} Thai lines from th.json (replacing locale '{_locale.Value}')");
            }
            catch (Exception e) { Plugin.Log.LogError("load th.json: " + e); }
        }

        internal static bool IsTargetLocale(string code) =>
            _locale != null && code == _locale.Value;

        internal static void Apply(TableEntry entry)
        {
            if (_busy || _th == null || !(entry is StringTableEntry e)) return;
            _busy = true;
            try
            {
                var table = e.Table;
                // Only entries whose own table is in the configured locale are replaced; entries
                // of other locales pass unchanged.
                if (table == null || table.LocaleIdentifier.Code != _locale.Value) return;
                if (!_th.TryGetValue(table.TableCollectionName, out var dict)) return;
                if (!dict.TryGetValue(e.KeyId, out var th)) return;
                // Skips the write when the entry already holds the Thai text, so _applied counts
                // actual replacements only. Progress is logged at the first and at every 500th.
                if (e.LocalizedValue == th) return;
                e.Value = th;
                if (++_applied == 1 || _applied % 500 == 0)
                    Plugin.Log.LogInfo($"[DiscountyThai] Thai applied to {_applied} entries");
            }
            catch (Exception ex) { Plugin.Log.LogError("Translation.Apply: " + ex); }
            finally { _busy = false; }
        }
    }

    /// <summary>
    /// Each of these three ways of reading an entry's text calls Apply first, so whichever one the
    /// game uses already returns Thai.
    /// </summary>
    [HarmonyPatch(typeof(StringTableEntry), nameof(StringTableEntry.Value), MethodType.Getter)]
    static class Patch_EntryValue
    {
        static void Prefix(StringTableEntry __instance) => Translation.Apply(__instance);
    }

    [HarmonyPatch(typeof(TableEntry), nameof(TableEntry.LocalizedValue), MethodType.Getter)]
    static class Patch_EntryLocalizedValue
    {
        static void Prefix(TableEntry __instance) => Translation.Apply(__instance);
    }

    [HarmonyPatch(typeof(StringTableEntry), nameof(StringTableEntry.GetLocalizedString),
        new Type[] { typeof(IFormatProvider), typeof(IList<object>), typeof(PseudoLocale) })]
    static class Patch_EntryGetLocalizedString
    {
        static void Prefix(StringTableEntry __instance) => Translation.Apply(__instance);
    }

    // ------------------------------------------------------------------
    // Dialogue: Thai versions of Yarn lines and speaker names come from
    // th_yarn.json. Substitutions ({0}) are inserted first, then the format
    // functions are expanded against the Thai text.
    // ------------------------------------------------------------------
    internal static class YarnLines
    {
        private static Dictionary<string, string> _th;
        private static int _served;

        internal static void Load(string path)
        {
            try
            {
                if (!File.Exists(path)) { Plugin.Log.LogWarning("th_yarn.json missing - dialogue stays English"); return; }
                _th = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                Plugin.Log.LogInfo($"[DiscountyThai] loaded {_th.Count} Thai dialogue lines from th_yarn.json");
            }
            catch (Exception e) { Plugin.Log.LogError("load th_yarn.json: " + e); }
        }

        internal static string SpeakerName(string id)
        {
            // Returns id unchanged when no table is loaded, the id is empty, the selected locale
            // differs from ReplaceLocale, or there is no translation.
            if (_th == null || string.IsNullOrEmpty(id) || !Translation.IsTargetLocale(LocalizationLocale())) return id;
            return _th.TryGetValue("speaker:" + id, out var n) ? n : id;
        }

        private static string LocalizationLocale()
        {
            var sel = LocalizationSettings.SelectedLocale;
            return sel != null ? sel.Identifier.Code : null;
        }

        // true: text is the final expanded Thai (use it, skip English path)
        // false: caller keeps its English result
        internal static bool TryGet(DialogueRunner runner, Line line, out string text)
        {
            text = null;
            // Gated on the runner's textLanguage, not on the selected locale that SpeakerName
            // checks.
            if (_th == null || line.ID == null || !Translation.IsTargetLocale(runner.textLanguage)) return false;
            if (!_th.TryGetValue(line.ID, out var th)) return false;
            // Substitutions are inserted before format expansion, so "A {0} B {1}" with
            // substitutions ["3","7"] becomes "A 3 B 7" before the format functions are expanded.
            if (line.Substitutions != null)
                for (int i = 0; i < line.Substitutions.Length; i++)
                    th = th.Replace("{" + i + "}", line.Substitutions[i]);
            text = Yarn.Dialogue.ExpandFormatFunctions(th, runner.textLanguage);
            if (++_served == 1 || _served % 200 == 0)
                Plugin.Log.LogInfo($"[DiscountyThai] served {_served} Thai dialogue lines");
            return true;
        }
    }

    // Serves the Thai line in place of the runner's English one.
    [HarmonyPatch(typeof(DialogueRunner), "GetLocalizedText")]
    static class Patch_GetLocalizedText
    {
        static bool Prefix(DialogueRunner __instance, Line line, ref string __result)
        {
            // Returning false skips the original, so the English path doesn't run. On an error the
            // original runs as usual.
            try
            {
                if (!YarnLines.TryGet(__instance, line, out var text)) return true;
                __result = text;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError("GetLocalizedText: " + e); return true; }
        }
    }

    // Replaces the speaker name shown in the dialogue name label.
    [HarmonyPatch(typeof(DialogueNameLabelUI), "SetNameLabel")]
    static class Patch_SetNameLabel
    {
        /// <summary>
        /// Runs before the label is set, so the translated name is shown. On any error the name
        /// passes through as given.
        /// </summary>
        static void Prefix(ref string text)
        {
            try { text = YarnLines.SpeakerName(text); }
            catch (Exception e) { Plugin.Log.LogError("SetNameLabel: " + e); }
        }
    }
}
