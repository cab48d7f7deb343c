// Stand-in for the Unity Localization package (UnityEngine.Localization.Settings): available locales, the selected locale and the string database, held in memory and filled by a test or the start.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }

        Locale GetLocale(LocaleIdentifier id);

        void AddLocale(Locale locale);

        bool RemoveLocale(Locale locale);
    }

    [Serializable]
    public partial class LocalesProvider : ILocalesProvider
    {
        private readonly List<Locale> m_Locales = new List<Locale>();

        public List<Locale> Locales => m_Locales;

        public Locale GetLocale(LocaleIdentifier id)
        {
            foreach (Locale locale in m_Locales)
            {
                if (locale != null && locale.Identifier.Equals(id))
                    return locale;
            }
            return null;
        }

        public void AddLocale(Locale locale)
        {
            if (GetLocale(locale.Identifier) != null)
            {
                Debug.LogWarning("Ignoring locale. A locale with the same Id has already been added: " + locale.Identifier);
                return;
            }
            m_Locales.Add(locale);
        }

        public bool RemoveLocale(Locale locale)
        {
            bool removed = m_Locales.Remove(locale);
            if (removed && LocalizationSettings.SelectedLocale == locale)
                LocalizationSettings.SelectedLocale = null;
            return removed;
        }
    }

    // Tables are registered by the test or the start (RegisterTable, a stand-in hook) and looked up by collection name and locale.
    [Serializable]
    public partial class LocalizedStringDatabase
    {
        private readonly List<StringTable> m_Tables = new List<StringTable>();

        public TableReference DefaultTable { get; set; }

        public void RegisterTable(StringTable table)
        {
            m_Tables.RemoveAll(t => t == null || (t.TableCollectionName == table.TableCollectionName && t.LocaleIdentifier.Equals(table.LocaleIdentifier)));
            m_Tables.Add(table);
        }

        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            if (locale == null)
                locale = LocalizationSettings.SelectedLocale;
            if (locale == null)
                return null;
            if (tableReference.ReferenceType == TableReference.Type.Empty)
                tableReference = DefaultTable;
            // A Guid reference finds no table in this stub, because tables are looked up by
            // collection name only; the package also resolves tables referenced by Guid.
            if (tableReference.ReferenceType != TableReference.Type.Name)
                return null;
            return m_Tables.FirstOrDefault(t => t != null && t.TableCollectionName == tableReference.TableCollectionName && t.LocaleIdentifier.Equals(locale.Identifier));
        }

        public string GetLocalizedString(TableEntryReference tableEntryReference, Locale locale = null)
        {
            return GetLocalizedString(DefaultTable, tableEntryReference, null, locale);
        }

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            return GetLocalizedString(tableReference, tableEntryReference, null, locale);
        }

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, IList<object> arguments, Locale locale = null)
        {
            StringTable table = GetTable(tableReference, locale);
            StringTableEntry entry = table != null ? table.GetEntryFromReference(tableEntryReference) : null;
            if (entry == null || entry.Value == null)
                return NoTranslationFound(tableReference, tableEntryReference);
            return entry.GetLocalizedString(arguments);
        }

        // The package's default "missing translation" behaviour: the string reports what was not found.
        private static string NoTranslationFound(TableReference tableReference, TableEntryReference tableEntryReference)
        {
            string key = tableEntryReference.ReferenceType == TableEntryReference.Type.Id ? tableEntryReference.KeyId.ToString() : tableEntryReference.Key;
            string tableName = tableReference.ReferenceType == TableReference.Type.Guid ? tableReference.TableCollectionNameGuid.ToString() : tableReference.TableCollectionName;
            return $"No translation found for '{key}' in {tableName}";
        }
    }

    public partial class LocalizationSettings : ScriptableObject
    {
        private static LocalizationSettings s_Instance;

        private readonly LocalesProvider m_AvailableLocales = new LocalesProvider();
        private readonly LocalizedStringDatabase m_StringDatabase = new LocalizedStringDatabase();
        private Locale m_SelectedLocale;

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizationSettings Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = CreateInstance<LocalizationSettings>();
                    s_Instance.name = "Default LocalizationSettings";
                }
                return s_Instance;
            }
            set => s_Instance = value;
        }

        public static ILocalesProvider AvailableLocales => Instance.GetAvailableLocales();

        public static LocalizedStringDatabase StringDatabase => Instance.GetStringDatabase();

        public static Locale SelectedLocale
        {
            get => Instance.GetSelectedLocale();
            set => Instance.SetSelectedLocale(value);
        }

        public ILocalesProvider GetAvailableLocales() => m_AvailableLocales;

        public LocalizedStringDatabase GetStringDatabase() => m_StringDatabase;

        // With nothing selected, the first available locale is used, as a startup selector would pick.
        public Locale GetSelectedLocale()
        {
            if (m_SelectedLocale == null && m_AvailableLocales.Locales.Count > 0)
                m_SelectedLocale = m_AvailableLocales.Locales[0];
            return m_SelectedLocale;
        }

        public void SetSelectedLocale(Locale locale)
        {
            if (ReferenceEquals(m_SelectedLocale, locale))
                return;
            m_SelectedLocale = locale;
            SelectedLocaleChanged?.Invoke(locale);
        }
    }
}
