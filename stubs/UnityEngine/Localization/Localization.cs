// Stand-in for the Unity Localization package (UnityEngine.Localization: Locale, LocaleIdentifier, LocalizedReference, LocalizedString): strings resolved from the in-memory tables of the selected locale.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public partial struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField]
        private string m_Code;

        private CultureInfo m_CultureInfo;

        public LocaleIdentifier(string code)
        {
            m_Code = code;
            m_CultureInfo = null;
        }

        public LocaleIdentifier(CultureInfo culture)
        {
            m_Code = culture?.Name;
            m_CultureInfo = culture;
        }

        public string Code => m_Code;

        public CultureInfo CultureInfo
        {
            get
            {
                if (m_CultureInfo == null && !string.IsNullOrEmpty(m_Code))
                {
                    try
                    {
                        m_CultureInfo = CultureInfo.GetCultureInfo(m_Code);
                    }
                    catch (CultureNotFoundException)
                    {
                    }
                }
                return m_CultureInfo;
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);

        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);

        public bool Equals(LocaleIdentifier other)
        {
            if (string.IsNullOrEmpty(other.Code) && string.IsNullOrEmpty(Code))
                return true;
            return Code == other.Code;
        }

        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);

        public override int GetHashCode() => string.IsNullOrEmpty(Code) ? 0 : Code.GetHashCode();

        public static bool operator ==(LocaleIdentifier l1, LocaleIdentifier l2) => l1.Equals(l2);

        public static bool operator !=(LocaleIdentifier l1, LocaleIdentifier l2) => !l1.Equals(l2);

        public override string ToString() => $"{(CultureInfo != null ? CultureInfo.EnglishName : "Custom")}({Code})";
    }

    public partial class Locale : ScriptableObject
    {
        [SerializeField]
        private LocaleIdentifier m_Identifier;

        [SerializeField]
        private string m_LocaleName;

        public LocaleIdentifier Identifier
        {
            get => m_Identifier;
            set => m_Identifier = value;
        }

        public string LocaleName
        {
            get => !string.IsNullOrEmpty(m_LocaleName) ? m_LocaleName : name;
            set => m_LocaleName = value;
        }

        public ushort SortOrder { get; set; }

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));

        public static Locale CreateLocale(CultureInfo cultureInfo) => CreateLocale(new LocaleIdentifier(cultureInfo));

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = identifier;
            locale.name = identifier.CultureInfo != null ? identifier.CultureInfo.EnglishName : identifier.Code;
            return locale;
        }

        public override string ToString() => !string.IsNullOrEmpty(LocaleName) ? LocaleName : base.ToString();
    }

    [Serializable]
    public abstract partial class LocalizedReference
    {
        [SerializeField]
        private TableReference m_TableReference;

        [SerializeField]
        private TableEntryReference m_TableEntryReference;

        public TableReference TableReference
        {
            get => m_TableReference;
            set
            {
                if (value.Equals(m_TableReference))
                    return;
                m_TableReference = value;
                ForceUpdate();
            }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set
            {
                if (value.Equals(m_TableEntryReference))
                    return;
                m_TableEntryReference = value;
                ForceUpdate();
            }
        }

        public Locale LocaleOverride { get; set; }

        public bool IsEmpty => m_TableReference.ReferenceType == TableReference.Type.Empty || m_TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            bool changed = !table.Equals(m_TableReference) || !entry.Equals(m_TableEntryReference);
            m_TableReference = table;
            m_TableEntryReference = entry;
            if (changed)
                ForceUpdate();
        }

        protected internal abstract void ForceUpdate();

        public override string ToString() => $"[{m_TableReference}]{m_TableEntryReference}";
    }

    [Serializable]
    public partial class LocalizedString : LocalizedReference
    {
        public delegate void ChangeHandler(string value);

        private readonly List<ChangeHandler> m_ChangeHandlers = new List<ChangeHandler>();
        private Action<Locale> m_SelectedLocaleChanged;

        public LocalizedString()
        {
        }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public IList<object> Arguments { get; set; }

        public bool HasChangeHandler => m_ChangeHandlers.Count != 0;

        // As in the package: a new handler is called at once with the current string, and again whenever the locale or the reference changes.
        public event ChangeHandler StringChanged
        {
            add
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                m_ChangeHandlers.Add(value);
                if (m_ChangeHandlers.Count == 1)
                {
                    m_SelectedLocaleChanged = locale => RefreshString();
                    LocalizationSettings.SelectedLocaleChanged += m_SelectedLocaleChanged;
                }
                value(GetLocalizedString());
            }
            remove
            {
                m_ChangeHandlers.Remove(value);
                if (m_ChangeHandlers.Count == 0 && m_SelectedLocaleChanged != null)
                {
                    LocalizationSettings.SelectedLocaleChanged -= m_SelectedLocaleChanged;
                    m_SelectedLocaleChanged = null;
                }
            }
        }

        public bool RefreshString()
        {
            if (m_ChangeHandlers.Count == 0)
                return false;
            string value = GetLocalizedString();
            foreach (ChangeHandler handler in m_ChangeHandlers.ToArray())
                handler(value);
            return true;
        }

        protected internal override void ForceUpdate()
        {
            RefreshString();
        }

        public string GetLocalizedString()
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference, Arguments, LocaleOverride);
        }

        public string GetLocalizedString(params object[] arguments)
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference, arguments, LocaleOverride);
        }

        public string GetLocalizedString(IList<object> arguments)
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference, arguments, LocaleOverride);
        }
    }
}
