// Stand-in for Unity Localization: locales, the selected locale, and string tables whose entries
// hold one localised text each, read through Value, LocalizedValue or GetLocalizedString.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Localization.Pseudo;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : Object
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code) };
    }
}

namespace UnityEngine.Localization.Pseudo
{
    public class PseudoLocale : Locale { }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTable : Object
    {
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public string TableCollectionName { get; set; }

        /// <summary>
        /// The entry is returned but not stored in the table. In Unity Localization, AddEntry keeps
        /// it in the table for later lookups.
        /// </summary>
        public StringTableEntry AddEntry(long keyId, string localized) =>
            new StringTableEntry { Table = this, KeyId = keyId, m_Localized = localized };
    }

    public class TableEntry
    {
        internal string m_Localized;

        public StringTable Table { get; internal set; }
        public long KeyId { get; internal set; }

        public string LocalizedValue
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_Localized;
        }
    }

    /// <summary>
    /// GetLocalizedString below ignores its pseudo-locale argument. Unity Localization applies that
    /// locale to the returned text.
    /// </summary>
    public class StringTableEntry : TableEntry
    {
        public string Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_Localized;
            set => m_Localized = value;
        }

        // The text, formatted with the arguments when there are some.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedString(IFormatProvider formatProvider, IList<object> args, PseudoLocale pseudoLocale) =>
            args != null && args.Count > 0 ? string.Format(formatProvider, m_Localized, args.ToArray()) : m_Localized;
    }
}
