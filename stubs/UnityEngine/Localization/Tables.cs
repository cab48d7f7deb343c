// Stand-in for the Unity Localization package (UnityEngine.Localization.Tables): string tables held in memory, filled by a test or the start; entries are looked up in them for real.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public partial struct TableReference : IEquatable<TableReference>
    {
        public enum Type
        {
            Empty,
            Guid,
            Name
        }

        [SerializeField]
        private string m_TableCollectionName;

        private Guid m_TableCollectionNameGuid;

        public Type ReferenceType { get; private set; }

        public string TableCollectionName => m_TableCollectionName;

        public Guid TableCollectionNameGuid => m_TableCollectionNameGuid;

        public static implicit operator TableReference(string tableCollectionName)
        {
            return new TableReference
            {
                m_TableCollectionName = tableCollectionName,
                ReferenceType = string.IsNullOrWhiteSpace(tableCollectionName) ? Type.Empty : Type.Name
            };
        }

        public static implicit operator TableReference(Guid tableCollectionNameGuid)
        {
            return new TableReference
            {
                m_TableCollectionNameGuid = tableCollectionNameGuid,
                ReferenceType = tableCollectionNameGuid == Guid.Empty ? Type.Empty : Type.Guid
            };
        }

        public static implicit operator string(TableReference tableReference) => tableReference.TableCollectionName;

        public bool Equals(TableReference other)
        {
            if (ReferenceType != other.ReferenceType)
                return false;
            if (ReferenceType == Type.Guid)
                return m_TableCollectionNameGuid == other.m_TableCollectionNameGuid;
            if (ReferenceType == Type.Name)
                return m_TableCollectionName == other.m_TableCollectionName;
            return true;
        }

        public override bool Equals(object obj) => obj is TableReference other && Equals(other);

        public override int GetHashCode()
        {
            if (ReferenceType == Type.Guid)
                return m_TableCollectionNameGuid.GetHashCode();
            if (ReferenceType == Type.Name)
                return m_TableCollectionName.GetHashCode();
            return 0;
        }

        public override string ToString()
        {
            if (ReferenceType == Type.Guid)
                return $"TableReference({m_TableCollectionNameGuid})";
            if (ReferenceType == Type.Name)
                return $"TableReference({m_TableCollectionName})";
            return "TableReference(Empty)";
        }
    }

    [Serializable]
    public partial struct TableEntryReference : IEquatable<TableEntryReference>
    {
        public enum Type
        {
            Empty,
            Name,
            Id
        }

        [SerializeField]
        private long m_KeyId;

        [SerializeField]
        private string m_Key;

        public Type ReferenceType { get; private set; }

        public long KeyId => m_KeyId;

        public string Key => m_Key;

        public static implicit operator TableEntryReference(string key)
        {
            return new TableEntryReference
            {
                m_Key = key,
                ReferenceType = string.IsNullOrWhiteSpace(key) ? Type.Empty : Type.Name
            };
        }

        public static implicit operator TableEntryReference(long keyId)
        {
            return new TableEntryReference
            {
                m_KeyId = keyId,
                ReferenceType = keyId == 0 ? Type.Empty : Type.Id
            };
        }

        public static implicit operator string(TableEntryReference tableEntryReference) => tableEntryReference.Key;

        public static implicit operator long(TableEntryReference tableEntryReference) => tableEntryReference.KeyId;

        public bool Equals(TableEntryReference other)
        {
            if (ReferenceType != other.ReferenceType)
                return false;
            if (ReferenceType == Type.Name)
                return m_Key == other.m_Key;
            if (ReferenceType == Type.Id)
                return m_KeyId == other.m_KeyId;
            return true;
        }

        public override bool Equals(object obj) => obj is TableEntryReference other && Equals(other);

        public override int GetHashCode()
        {
            if (ReferenceType == Type.Name)
                return m_Key.GetHashCode();
            if (ReferenceType == Type.Id)
                return m_KeyId.GetHashCode();
            return 0;
        }

        public override string ToString()
        {
            if (ReferenceType == Type.Name)
                return $"TableEntryReference({m_Key})";
            if (ReferenceType == Type.Id)
                return $"TableEntryReference({m_KeyId})";
            return "TableEntryReference(Empty)";
        }
    }

    public abstract partial class LocalizationTable : ScriptableObject
    {
        // In the package the name comes from the table collection's shared data; here the table holds it.
        public string TableCollectionName { get; set; }

        public LocaleIdentifier LocaleIdentifier { get; set; }
    }

    public partial class StringTableEntry
    {
        public StringTableEntry(StringTable table, long keyId, string key, string localized)
        {
            Table = table;
            KeyId = keyId;
            Key = key;
            Value = localized;
        }

        public StringTable Table { get; }

        public long KeyId { get; }

        public string Key { get; }

        public string Value { get; set; }

        public string LocalizedValue => Value;

        // Smart strings are formatted with the arguments; this stand-in supports the indexed form ({0}, {1:N0}).
        public bool IsSmart { get; set; }

        public string GetLocalizedString(params object[] args) => GetLocalizedString((IList<object>)args);

        public string GetLocalizedString(IList<object> args)
        {
            if (Value == null)
                return null;
            if ((!IsSmart && (args == null || args.Count == 0)) || Value.IndexOf('{') < 0)
                return Value;
            object[] values = new object[args?.Count ?? 0];
            args?.CopyTo(values, 0);
            try
            {
                CultureInfo culture = Table != null ? Table.LocaleIdentifier.CultureInfo : null;
                return string.Format(culture ?? CultureInfo.InvariantCulture, Value, values);
            }
            catch (FormatException e)
            {
                Debug.LogException(e);
                return Value;
            }
        }
    }

    public partial class StringTable : LocalizationTable
    {
        private readonly Dictionary<string, StringTableEntry> m_EntriesByKey = new Dictionary<string, StringTableEntry>();
        private readonly Dictionary<long, StringTableEntry> m_EntriesById = new Dictionary<long, StringTableEntry>();

        public StringTableEntry AddEntry(string key, string localized)
        {
            if (m_EntriesByKey.TryGetValue(key, out StringTableEntry existing))
            {
                existing.Value = localized;
                return existing;
            }
            // The new key's id is the entry count plus one. In the package, the id comes from the
            // collection's shared table data and stays the same for a key across every locale's
            // table. Here, two tables give a key the same id only when they add their keys in the
            // same order.
            var entry = new StringTableEntry(this, m_EntriesByKey.Count + 1, key, localized);
            m_EntriesByKey[key] = entry;
            m_EntriesById[entry.KeyId] = entry;
            return entry;
        }

        public bool RemoveEntry(string key)
        {
            if (!m_EntriesByKey.TryGetValue(key, out StringTableEntry entry))
                return false;
            m_EntriesByKey.Remove(key);
            m_EntriesById.Remove(entry.KeyId);
            return true;
        }

        public StringTableEntry GetEntry(string key)
        {
            return key != null && m_EntriesByKey.TryGetValue(key, out StringTableEntry entry) ? entry : null;
        }

        public StringTableEntry GetEntry(long keyId)
        {
            return m_EntriesById.TryGetValue(keyId, out StringTableEntry entry) ? entry : null;
        }

        public StringTableEntry GetEntryFromReference(TableEntryReference entryReference)
        {
            if (entryReference.ReferenceType == TableEntryReference.Type.Name)
                return GetEntry(entryReference.Key);
            if (entryReference.ReferenceType == TableEntryReference.Type.Id)
                return GetEntry(entryReference.KeyId);
            return null;
        }

        public StringTableEntry this[string key]
        {
            get => GetEntry(key);
            set
            {
                RemoveEntry(key);
                if (value != null)
                    AddEntry(key, value.Value).IsSmart = value.IsSmart;
            }
        }

        public int Count => m_EntriesByKey.Count;
    }
}
