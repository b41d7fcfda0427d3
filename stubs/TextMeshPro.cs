// Stand-in for TextMeshPro: font assets with character tables, fallbacks and mark records, the
// global settings, and a text component that lays each character out in the first font of its
// chain that has it. There is no font engine: a dynamic asset adds any character it is asked for,
// a static one holds only what the host put in, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public enum OTL_FeatureTag { kern, liga, mark, mkmk }

    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_Character
    {
        public uint unicode;
        public Glyph glyph;
        public TMP_FontAsset textAsset;
    }

    public class TMP_FontFeatureTable
    {
        public List<(uint baseGlyph, uint markGlyph)> MarkToBaseAdjustmentRecords = new List<(uint, uint)>();
        public List<(uint baseMarkGlyph, uint combiningMarkGlyph)> MarkToMarkAdjustmentRecords = new List<(uint, uint)>();
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public AtlasPopulationMode atlasPopulationMode;
        public Font sourceFontFile;
        public bool getFontFeatures;
        public List<TMP_Character> characterTable = new List<TMP_Character>();
        public Dictionary<uint, TMP_Character> characterLookupTable = new Dictionary<uint, TMP_Character>();
        public List<Glyph> glyphTable = new List<Glyph>();
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public TMP_FontFeatureTable fontFeatureTable = new TMP_FontFeatureTable();

        // The host's way to make a font asset: a static one holds just the given characters.
        public TMP_FontAsset(string name, AtlasPopulationMode mode, string characters = "")
        {
            this.name = name;
            atlasPopulationMode = mode;
            foreach (char c in characters) AddCharacter(c);
        }

        // Null when the file can't be read.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize,
            int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            // Only the file's readability is checked and nothing is parsed, so any readable file
            // yields a dynamic asset. TextMeshPro loads the face through its font engine and
            // returns null when that fails.
            try { File.ReadAllBytes(fontFilePath); }
            catch (Exception) { return null; }
            var name = Path.GetFileNameWithoutExtension(fontFilePath);
            return new TMP_FontAsset(name + " SDF", AtlasPopulationMode.Dynamic)
            {
                sourceFontFile = new Font { name = name }
            };
        }

        private TMP_Character AddCharacter(uint unicode)
        {
            var glyph = new Glyph { index = (uint)glyphTable.Count + 1 };
            var character = new TMP_Character { unicode = unicode, glyph = glyph, textAsset = this };
            glyphTable.Add(glyph);
            characterTable.Add(character);
            characterLookupTable[unicode] = character;
            return character;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryAddCharacterInternal(uint unicode, out TMP_Character character)
        {
            character = atlasPopulationMode == AtlasPopulationMode.Dynamic ? AddCharacter(unicode) : null;
            return character != null;
        }

        // Rebuilds the mark records from the glyphs held now: every base glyph with every
        // combining mark, and every pair of marks.
        private void ImportFontFeatures()
        {
            if (!getFontFeatures || !TMP_Settings.getFontFeaturesAtRuntime) return;
            var marks = characterTable.Where(c => CharUnicodeInfo.GetUnicodeCategory((int)c.unicode) ==
                                                  UnicodeCategory.NonSpacingMark).ToList();
            var bases = characterTable.Except(marks).ToList();
            fontFeatureTable.MarkToBaseAdjustmentRecords =
                (from b in bases from m in marks select (b.glyph.index, m.glyph.index)).ToList();
            fontFeatureTable.MarkToMarkAdjustmentRecords =
                (from a in marks from m in marks where a != m select (a.glyph.index, m.glyph.index)).ToList();
        }
    }

    public class TMP_Settings
    {
        public static TMP_Settings instance { get; } = new TMP_Settings();

        private List<TMP_FontAsset> m_fallbackFontAssets = null;
        private List<OTL_FeatureTag> m_fontFeatures = new List<OTL_FeatureTag> { OTL_FeatureTag.kern, OTL_FeatureTag.liga };
        private bool m_GetFontFeaturesAtRuntime = false;

        public static List<TMP_FontAsset> fallbackFontAssets => instance.m_fallbackFontAssets;

        public static List<OTL_FeatureTag> fontFeatures
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => instance.m_fontFeatures;
        }

        public static bool getFontFeaturesAtRuntime
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => instance.m_GetFontFeaturesAtRuntime;
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public TMP_FontAsset fontAsset;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    /// <summary>
    /// This class is concrete here, so it can be added to a GameObject directly. In TextMeshPro it
    /// is abstract and used through its derived components.
    /// </summary>
    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public List<OTL_FeatureTag> fontFeatures => m_ActiveFontFeatures;

        private List<OTL_FeatureTag> m_ActiveFontFeatures;
        // The last source set, by whichever path, so text and ForceMeshUpdate can go back to it.
        private object m_source = "";
        private int m_start, m_length;
        private char[] m_TextBackingArray = new char[0];

        private void Awake() => LoadDefaultSettings();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadDefaultSettings() => m_ActiveFontFeatures = new List<OTL_FeatureTag>(TMP_Settings.fontFeatures);

        public string text
        {
            get => m_source is char[] chars ? new string(chars, m_start, m_length) : m_source.ToString();
            set => Set(value ?? "", 0, value?.Length ?? 0);
        }

        public void SetText(StringBuilder sourceText) => Set(sourceText, 0, sourceText.Length);

        public void SetCharArray(char[] sourceText, int start, int length) => Set(sourceText, start, length);

        /// <summary>
        /// Both flags are ignored and the last source is always laid out again. TextMeshPro skips
        /// an inactive object unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) =>
            Set(m_source, m_start, m_length);

        private void Set(object source, int start, int length)
        {
            m_source = source;
            m_start = start;
            m_length = length;
            if (source is string s) PopulateTextBackingArray(s, start, length);
            else if (source is StringBuilder sb) PopulateTextBackingArray(sb, start, length);
            else PopulateTextBackingArray((char[])source, start, length);
            Layout();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateTextBackingArray(string sourceText, int start, int length) =>
            m_TextBackingArray = sourceText.ToCharArray(start, length);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateTextBackingArray(StringBuilder sourceText, int start, int length) =>
            m_TextBackingArray = sourceText.ToString(start, length).ToCharArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateTextBackingArray(char[] sourceText, int start, int length) =>
            m_TextBackingArray = sourceText.Skip(start).Take(length).ToArray();

        // Each character goes to its font's own table, then the font's dynamic atlas, then its
        // fallbacks depth first, then the global fallbacks; null where none has it.
        private void Layout()
        {
            textInfo.characterCount = m_TextBackingArray.Length;
            textInfo.characterInfo = m_TextBackingArray.Select(c => new TMP_CharacterInfo
            {
                character = c,
                fontAsset = Find(font, c, new HashSet<TMP_FontAsset>()) ??
                            (TMP_Settings.fallbackFontAssets ?? new List<TMP_FontAsset>())
                            .Select(f => Find(f, c, new HashSet<TMP_FontAsset>())).FirstOrDefault(f => f != null)
            }).ToArray();
        }

        private static TMP_FontAsset Find(TMP_FontAsset fa, uint unicode, HashSet<TMP_FontAsset> seen)
        {
            if (fa == null || !seen.Add(fa)) return null;
            if (fa.characterLookupTable.ContainsKey(unicode) || fa.TryAddCharacterInternal(unicode, out _)) return fa;
            return (fa.fallbackFontAssetTable ?? new List<TMP_FontAsset>())
                .Select(f => Find(f, unicode, seen)).FirstOrDefault(f => f != null);
        }
    }
}
