/*
 * Makes the game's TextMeshPro text render Thai with a bundled font. Awake loads the two
 * translation files, applies every Harmony patch in the assembly and starts a coroutine on a
 * hidden persistent object. The coroutine builds the Thai font asset, then repeats every two
 * seconds: it puts that font first in each font's fallback list, strips Thai entries from the
 * other fonts, adds the mark and mkmk features to text components, re-imports the Thai font's
 * features when its glyph count changes, and rebuilds Thai text. The patches convert
 * presentation-form codepoints to standard Thai before TMP parses text, stop other fonts from
 * adding Thai glyphs, and keep mark/mkmk in the feature lists. ThaiFont and the other static
 * fields are shared between the coroutine and the patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace DiscountyThai
{
    // Maps Thai presentation-form PUA codepoints back to standard Thai, adds
    // "mark"/"mkmk" to the TMP font-feature lists, and injects a Thai font as
    // the first fallback of every font asset.
    [BepInPlugin("selbevik.discounty.thai", "Discounty Thai", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static string PluginDir;
        /// <summary>
        /// Null until CreateThaiFont succeeds. The TryAddCharacterInternal patch compares fonts
        /// against it, so until then every font refuses Thai characters.
        /// </summary>
        internal static TMP_FontAsset ThaiFont;

        private const string FontFile = "Mali-Regular.ttf";
        /// <summary>
        /// Instance IDs of font assets already rewired. Add returns false for a known ID, so
        /// RewireFallbacks skips that asset on later sweeps and inserts the Thai font into each
        /// fallback list only once.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();
        internal static readonly OTL_FeatureTag[] MarkFeatures =
        {
            OTL_FeatureTag.mark, OTL_FeatureTag.mkmk
        };
        /// <summary>
        /// Private TMP_Text field that holds a component's active font features, read by
        /// reflection. It is null if the field is absent; SweepExistingText then returns 0 and the
        /// other users skip through ?..
        /// </summary>
        internal static readonly FieldInfo ActiveFeatures =
            AccessTools.Field(typeof(TMP_Text), "m_ActiveFontFeatures");
        /// <summary>
        /// Starts at -1 so the first ReimportFontFeaturesIfGlyphsGrew call always re-imports,
        /// because a real count is 0 or more.
        /// </summary>
        private static int _lastGlyphCount = -1;

        /// <summary>
        /// Empty MonoBehaviour that only hosts the coroutine.
        /// </summary>
        private class Runner : MonoBehaviour { }

        private void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Both tables are loaded before PatchAll, so they are in place when the patched
            // getters first run.
            Translation.Load(Config, Path.Combine(PluginDir, "th.json"));
            YarnLines.Load(Path.Combine(PluginDir, "th_yarn.json"));

            new Harmony("selbevik.discounty.thai").PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("[DiscountyThai] patches applied");

            // HideAndDontSave together with DontDestroyOnLoad keeps the coroutine host alive
            // across scene loads.
            var go = new GameObject("DiscountyThai") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>().StartCoroutine(MainLoop());
        }

        private static IEnumerator MainLoop()
        {
            // Waits three seconds first, then retries font creation every two seconds until an
            // asset exists. The sweep loop below never starts without a Thai font.
            yield return new WaitForSeconds(3f);
            while (ThaiFont == null)
            {
                CreateThaiFont();
                if (ThaiFont == null) yield return new WaitForSeconds(2f);
            }
            int rounds = 0;
            while (true)
            {
                rounds++;
                int n = RewireFallbacks();
                int r = SweepExistingText();
                var featuresGrew = ReimportFontFeaturesIfGlyphsGrew();
                // Text already on screen is rebuilt only when fallbacks changed or the feature
                // tables were re-imported, so it picks up the new chain or the new positioning
                // data.
                if (n > 0 || featuresGrew) RefreshThaiText();
                if (n > 0) Log.LogInfo($"[DiscountyThai] fallback chains updated on {n} font asset(s)");
                // Mark/mkmk counts are logged only in the first five rounds. Diagnostics run at
                // rounds 3, 10 and 30, which is roughly 4, 18 and 58 seconds of waiting after the
                // font exists.
                if (r > 0 && rounds <= 5)
                    Log.LogInfo($"[DiscountyThai] mark/mkmk enabled on {r} text component(s)");
                if (rounds == 3 || rounds == 10 || rounds == 30) LogDiagnostics();
                yield return new WaitForSeconds(2f);
            }
        }

        private static void CreateThaiFont()
        {
            try
            {
                string path = Path.Combine(PluginDir, FontFile);
                if (!File.Exists(path)) { Log.LogError("font missing: " + path); return; }
                // Creates a dynamic SDF asset from the bundled TTF with face 0, 90-point sampling,
                // padding 9 and a 1024x1024 atlas. getFontFeatures asks TMP to read the font's
                // OpenType feature data.
                var fa = TMP_FontAsset.CreateFontAsset(
                    path, 0, 90, 9,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
                if (fa == null) { Log.LogWarning("CreateFontAsset returned null"); return; }
                fa.name = "Mali SDF (DiscountyThai)";
                fa.getFontFeatures = true;
                ThaiFont = fa;

                // Also puts the font into TMP's global fallback list. When that list is null, a
                // new list is stored into the private settings field by reflection.
                var list = TMP_Settings.fallbackFontAssets;
                if (list == null)
                {
                    list = new List<TMP_FontAsset>();
                    AccessTools.Field(typeof(TMP_Settings), "m_fallbackFontAssets")
                        ?.SetValue(TMP_Settings.instance, list);
                }
                // The Contains check keeps the global list free of a duplicate entry.
                if (!list.Contains(fa)) list.Insert(0, fa);
                Log.LogInfo("[DiscountyThai] Mali font asset created");
            }
            catch (Exception e) { Log.LogError("CreateThaiFont: " + e); }
        }

        /// <summary>
        /// A font counts as an old Thai font when its lookup table holds any of three codepoints
        /// from the presentation-form PUA range.
        /// </summary>
        private static bool IsOldThaiFont(TMP_FontAsset fa)
        {
            var t = fa.characterLookupTable;
            return t != null && (t.ContainsKey(0xF705) || t.ContainsKey(0xF706) ||
                                 t.ContainsKey(0xF712));
        }

        /// <summary>
        /// Covers the Thai block U+0E00–U+0E7F, the PUA range U+F700–U+F71A and zero-width space
        /// U+200B. HasThai uses the same two ranges but not U+200B.
        /// </summary>
        internal static bool IsThaiOrPua(uint u) =>
            u is (>= 0x0E00 and <= 0x0E7F) or (>= 0xF700 and <= 0xF71A) or 0x200B;

        // Puts the Thai font first in the fallback table of every other font asset,
        // once per asset, and drops fallbacks that carry the old PUA Thai glyphs.
        private static int RewireFallbacks()
        {
            int n = 0;
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null || f == ThaiFont) continue;
                // The sweep repeats every two seconds, but an asset already in _done is never
                // rewired again.
                if (!_done.Add(f.GetInstanceID())) continue;

                try
                {
                    var list = f.fallbackFontAssetTable;
                    if (list == null) { list = new List<TMP_FontAsset>(); f.fallbackFontAssetTable = list; }
                    // Old PUA Thai fonts are removed from the chain before the Thai font is
                    // inserted at index 0.
                    list.RemoveAll(IsOldThaiFontSafe);
                    list.Insert(0, ThaiFont);
                    // Stripping removes Thai entries the asset already holds, which the
                    // TryAddCharacterInternal patch cannot undo because it only blocks new
                    // additions.
                    StripThai(f);
                    n++;
                }
                catch (Exception e) { Log.LogError($"RewireFallbacks {f.name}: {e}"); }
            }
            return n;
        }

        /// <summary>
        /// Wraps IsOldThaiFont for RemoveAll so that a null or throwing entry is kept instead of
        /// aborting the rewire of the whole asset.
        /// </summary>
        private static bool IsOldThaiFontSafe(TMP_FontAsset f)
        {
            try { return f != null && IsOldThaiFont(f); } catch { return false; }
        }

        // Removes Thai/PUA characters from another font so that the fallback
        // chain gets consulted for them.
        private static void StripThai(TMP_FontAsset fa)
        {
            int hidden = 0;
            // Both the character table and the lookup dictionary are cleared. The lookup keys are
            // copied to a list first because removing from a Dictionary while enumerating it
            // throws. Only the lookup removals are counted in hidden.
            fa.characterTable?.RemoveAll(c => c != null && IsThaiOrPua(c.unicode));
            var look = fa.characterLookupTable;
            if (look != null)
                foreach (var k in new List<uint>(look.Keys))
                    if (IsThaiOrPua(k)) { look.Remove(k); hidden++; }
            if (hidden > 0)
                Log.LogInfo($"[DiscountyThai] '{fa.name}': hid {hidden} Thai/PUA glyphs from another font");
        }

        /// <summary>
        /// Appends whichever of mark and mkmk is missing to the given list in place. Null is
        /// ignored, and repeated calls add nothing.
        /// </summary>
        internal static void EnableMarkFeatures(List<OTL_FeatureTag> features)
        {
            if (features == null) return;
            foreach (var t in MarkFeatures) if (!features.Contains(t)) features.Add(t);
        }

        // Adds mark/mkmk to every text component that lacks them and rebuilds its mesh.
        private static int SweepExistingText()
        {
            int n = 0;
            if (ActiveFeatures == null) return 0;
            foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                var af = ActiveFeatures.GetValue(t) as List<OTL_FeatureTag>;
                if (af == null) continue;
                // Components that already have both tags are skipped, so n counts only the
                // components whose list was changed and rebuilt.
                if (af.Contains(OTL_FeatureTag.mark) && af.Contains(OTL_FeatureTag.mkmk)) continue;
                EnableMarkFeatures(af);
                // Forces a full reparse even on inactive objects. If that throws, the component is
                // only marked dirty for the next UI rebuild.
                try { t.ForceMeshUpdate(true, true); }
                catch { t.SetAllDirty(); }
                n++;
            }
            return n;
        }

        // Re-imports the Thai font's features whenever its glyph count changes.
        // Returns true if it re-imported.
        private static bool ReimportFontFeaturesIfGlyphsGrew()
        {
            if (ThaiFont == null) return false;
            // A missing glyph table counts as 0.
            var count = ThaiFont.glyphTable?.Count ?? 0;
            if (count == _lastGlyphCount) return false;
            _lastGlyphCount = count;
            try
            {
                // Calls private TMP methods by reflection. It imports the features first, then
                // rebuilds the mark-to-base and mark-to-mark lookup dictionaries from them. A
                // method that is not found is skipped through ?., and the method still returns
                // true.
                AccessTools.Method(typeof(TMP_FontAsset), "ImportFontFeatures")
                    ?.Invoke(ThaiFont, null);
                AccessTools.Method(typeof(TMP_FontAsset), "InitializeMarkToBaseAdjustmentRecordsLookupDictionary")
                    ?.Invoke(ThaiFont, null);
                AccessTools.Method(typeof(TMP_FontAsset), "InitializeMarkToMarkAdjustmentRecordsLookupDictionary")
                    ?.Invoke(ThaiFont, null);
                return true;
            }
            catch (Exception e) { Log.LogError("ReimportFontFeatures: " + e); return false; }
        }

        // ForceMeshUpdate on every text component that contains Thai.
        private static void RefreshThaiText()
        {
            // HasThai matches both Thai and PUA text. Exceptions are swallowed per component so
            // that one failing component does not stop the rest.
            foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                if (HasThai(t.text))
                {
                    try { t.ForceMeshUpdate(true, true); } catch { }
                }
        }

        // U+F700..U+F71A presentation codepoints -> the standard Thai codepoint.
        // Index = pua - 0xF700.
        private static readonly char[] PuaMap =
        {
            'ฐ','ิ','ี','ึ','ื','่','้','๊','๋','์',
            '่','้','๊','๋','์','ญ','ั','ํ','็','่',
            '้','๊','๋','์','ุ','ู','ฺ'
        };

        internal static bool IsPua(char c) => c >= '\uF700' && c <= '\uF71A';
        internal static char MapPua(char c) => IsPua(c) ? PuaMap[c - 0xF700] : c;

        internal static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            int first = 0;
            while (first < s.Length && !IsPua(s[first])) first++;
            if (first == s.Length) return s;
            var ch = s.ToCharArray();
            for (int i = first; i < ch.Length; i++) ch[i] = MapPua(ch[i]);
            return new string(ch);
        }

        internal static bool HasThai(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (c is (>= '\u0E00' and <= '\u0E7F') or (>= '\uF700' and <= '\uF71A'))
                    return true;
            return false;
        }

        /// <summary>
        /// Logs TMP's runtime-feature flag and the Thai font's glyph and mark record counts (-1
        /// when a table is missing). For each font it then logs the Thai and PUA lookup counts, the
        /// assets that own those entries, and its fallback chain.
        /// </summary>
        private static void LogDiagnostics()
        {
            try
            {
                Log.LogInfo($"[DiscountyThai] diag: getFontFeaturesAtRuntime={TMP_Settings.getFontFeaturesAtRuntime}");
                if (ThaiFont != null)
                {
                    var t = ThaiFont.fontFeatureTable;
                    Log.LogInfo($"[DiscountyThai] diag: ThaiFont glyphs={ThaiFont.glyphTable?.Count} " +
                              $"markToBase={t?.MarkToBaseAdjustmentRecords?.Count ?? -1} " +
                              $"markToMark={t?.MarkToMarkAdjustmentRecords?.Count ?? -1}");
                }
                foreach (var fa in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (fa == null) continue;
                    int th = 0, pua = 0;
                    var owners = new HashSet<string>();
                    if (fa.characterLookupTable != null)
                        foreach (var kv in fa.characterLookupTable)
                        {
                            uint u = kv.Key;
                            if (u >= 0x0E00 && u <= 0x0E7F) th++;
                            else if (u >= 0xF700 && u <= 0xF71A) pua++;
                            else continue;
                            // Records the name of the asset each Thai or PUA character entry
                            // belongs to, without duplicates.
                            owners.Add(kv.Value?.textAsset != null ? kv.Value.textAsset.name : "null");
                        }
                    if (owners.Count > 0)
                        Log.LogInfo($"[DiscountyThai] diag   '{fa.name}' Thai entries owned by [" + string.Join(", ", owners) +
                                  "] src=" + fa.sourceFontFile?.name);
                    var fallbacks = new List<string>();
                    if (fa.fallbackFontAssetTable != null)
                        foreach (var f in fa.fallbackFontAssetTable)
                            fallbacks.Add(f == null ? "null" : f.name);
                    Log.LogInfo($"[DiscountyThai] diag font '{fa.name}' mode={fa.atlasPopulationMode} " +
                              $"chars={fa.characterLookupTable?.Count} " +
                              $"thai={th} pua={pua} fallbacks=[{string.Join(", ", fallbacks)}]");
                }
                int total = 0, haveMarks = 0, thaiHits = 0;
                foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    total++;
                    var af = ActiveFeatures?.GetValue(t) as List<OTL_FeatureTag>;
                    if (af != null && af.Contains(OTL_FeatureTag.mark)) haveMarks++;
                    var txt = t.text;
                    if (!HasThai(txt)) continue;
                    thaiHits++;
                    // Only the first six Thai components are detailed, each with up to three
                    // distinct font/codepoint pairs. txt[0] is safe here because HasThai returned
                    // true, so the text is non-empty.
                    if (thaiHits <= 6)
                    {
                        // which font did each glyph actually come from?
                        var glyphFrom = new HashSet<string>();
                        var ti = t.textInfo;
                        if (ti != null)
                            for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
                            {
                                var c = ti.characterInfo[i];
                                if ((c.character >= 0x0E00 && c.character <= 0x0E7F) || IsPua(c.character))
                                    glyphFrom.Add((c.fontAsset != null ? c.fontAsset.name : "null") + "/" + ((int)c.character).ToString("X"));
                                if (glyphFrom.Count >= 3) break;
                            }
                        Log.LogInfo($"[DiscountyThai] diag text font={t.font?.name} src={t.font?.sourceFontFile?.name} " +
                                  $"obj={t.gameObject.name} '{Short(Normalize(txt))}' raw={((int)txt[0]).ToString("X")} glyphsFrom=[{string.Join(",", glyphFrom)}]");
                    }
                }
                Log.LogInfo($"[DiscountyThai] diag: TMP_Text {haveMarks}/{total} have mark+mkmk, {thaiHits} contain Thai");
                // Count Thai text components whose Thai glyphs come from a font other
                // than the Thai font.
                int foreign = 0;
                // Counts each component at most once, because the inner loop breaks at its first
                // Thai-block character drawn from a font other than ThaiFont. Only the first ten
                // are logged, and PUA characters are not checked in this pass.
                foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    var ti = t.textInfo;
                    if (ti == null || !HasThai(t.text)) continue;
                    for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
                    {
                        var c = ti.characterInfo[i];
                        if (c.character >= 0x0E00 && c.character <= 0x0E7F && c.fontAsset != ThaiFont)
                        {
                            foreign++;
                            if (foreign <= 10)
                                Log.LogWarning($"[DiscountyThai] diag FOREIGN '{Short(Normalize(t.text))}' obj={t.gameObject.name} type={t.GetType().Name} font={t.font?.name} glyphFrom={(c.fontAsset != null ? c.fontAsset.name : "null")} " +
                                             $"mode={c.fontAsset?.atlasPopulationMode} active={t.isActiveAndEnabled}");
                            break;
                        }
                    }
                }
                Log.LogInfo($"[DiscountyThai] diag: {foreign} Thai text component(s) not using the mod's Thai font");
            }
            catch (Exception e) { Log.LogError("diag: " + e); }
        }

        /// <summary>
        /// Drops newlines and zero-width spaces, then cuts the result to 30 characters plus "..."
        /// for log lines.
        /// </summary>
        private static string Short(string s)
        {
            s = s.Replace("\n", " ").Replace("\u200B", "");
            return s.Length > 30 ? s.Substring(0, 30) + "..." : s;
        }
    }

    // --- normalise before backing-array population ---

    [HarmonyPatch(typeof(TMP_Text), "PopulateTextBackingArray",
        new Type[] { typeof(string), typeof(int), typeof(int) })]
    static class Patch_BackingString
    {
        // Runs before TMP copies the string into its internal buffer, so presentation forms are
        // parsed as standard Thai.
        static void Prefix(ref string sourceText) => sourceText = Plugin.Normalize(sourceText);
    }

    [HarmonyPatch(typeof(TMP_Text), "PopulateTextBackingArray",
        new Type[] { typeof(System.Text.StringBuilder), typeof(int), typeof(int) })]
    static class Patch_BackingBuilder
    {
        // Edits the caller's StringBuilder in place over the clamped range. Start 5 with length 10
        // on an 8-character builder maps indices 5 to 7, and a negative start begins at 0.
        static void Prefix(System.Text.StringBuilder sourceText, int start, int length)
        {
            if (sourceText == null) return;
            int end = Math.Min(sourceText.Length, start + length);
            for (int i = Math.Max(0, start); i < end; i++)
                if (Plugin.IsPua(sourceText[i])) sourceText[i] = Plugin.MapPua(sourceText[i]);
        }
    }

    [HarmonyPatch(typeof(TMP_Text), "PopulateTextBackingArray",
        new Type[] { typeof(char[]), typeof(int), typeof(int) })]
    static class Patch_BackingChars
    {
        // Applies the same clamped in-place mapping to char arrays, so the caller's array keeps
        // the converted characters.
        static void Prefix(char[] sourceText, int start, int length)
        {
            if (sourceText == null) return;
            int end = Math.Min(sourceText.Length, start + length);
            for (int i = Math.Max(0, start); i < end; i++)
                if (Plugin.IsPua(sourceText[i])) sourceText[i] = Plugin.MapPua(sourceText[i]);
        }
    }

    // --- Thai glyph ownership (fallback chains) ---

    [HarmonyPatch(typeof(TMP_FontAsset), "TryAddCharacterInternal")]
    static class Patch_TryAddCharacter
    {
        /// <summary>
        /// Every font except ThaiFont reports Thai, PUA and U+200B codepoints as unavailable and
        /// skips the original, so none of them adds those glyphs to its atlas.
        /// </summary>
        static bool Prefix(TMP_FontAsset __instance, uint unicode, ref TMP_Character character, ref bool __result)
        {
            if (__instance == Plugin.ThaiFont || !Plugin.IsThaiOrPua(unicode)) return true;
            character = null;  // not found, fallbacks get consulted
            __result = false;
            return false;
        }
    }

    // --- add mark/mkmk to every font-feature list ---

    [HarmonyPatch(typeof(TMP_Settings), "fontFeatures", MethodType.Getter)]
    static class Patch_SettingsFontFeatures
    {
        /// <summary>
        /// Edits the returned list in place. EnableMarkFeatures adds nothing on later reads.
        /// </summary>
        static void Postfix(List<OTL_FeatureTag> __result) => Plugin.EnableMarkFeatures(__result);
    }

    // Makes TMP always read font features at runtime.
    [HarmonyPatch(typeof(TMP_Settings), "getFontFeaturesAtRuntime", MethodType.Getter)]
    static class Patch_GetFontFeaturesAtRuntime
    {
        static void Postfix(ref bool __result) => __result = true;
    }

    // Adds mark/mkmk to a text component's own feature list after it loads its defaults.
    [HarmonyPatch(typeof(TMP_Text), "LoadDefaultSettings")]
    static class Patch_LoadDefaultSettings
    {
        static void Postfix(TMP_Text __instance)
        {
            // The pattern match skips components whose field is missing or does not hold a list.
            if (Plugin.ActiveFeatures?.GetValue(__instance) is List<OTL_FeatureTag> af) Plugin.EnableMarkFeatures(af);
        }
    }
}
