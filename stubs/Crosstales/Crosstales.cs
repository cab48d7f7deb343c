// Stand-in for the Crosstales Bad Word Filter library (Crosstales.BWF, Crosstales.BWF.Model.Enum, Crosstales.Common.Util):
// a word filter over word lists that a test or the start gives it (BWFManager.AddSourceStandIn); no lists ship with it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Crosstales.Common.Util
{
    /// <summary>
    /// A component that exists once: made on first use or by CreateInstance.
    /// </summary>
    public abstract partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }

        public static T GetRawInstance()
        {
            return instance;
        }

        public static T CreateInstance(bool searchExistingGameObject = true, bool deleteExistingInstance = false, bool dontDestroy = true)
        {
            if (deleteExistingInstance && instance != null)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
            if (instance == null && searchExistingGameObject)
            {
                instance = FindObjectOfType<T>();
            }
            if (instance == null)
            {
                GameObject gameObject = new GameObject(typeof(T).Name);
                instance = gameObject.AddComponent<T>();
                if (dontDestroy)
                {
                    DontDestroyOnLoad(gameObject);
                }
            }
            return instance;
        }

        protected virtual void Awake()
        {
            if (instance == null)
            {
                instance = (T)this;
            }
        }

        protected virtual void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}

namespace Crosstales.BWF.Model.Enum
{
    [Flags]
    public enum ManagerMask
    {
        None = 0,
        BadWord = 1,
        Domain = 2,
        Capitalization = 4,
        Punctuation = 8,
        All = BadWord | Domain | Capitalization | Punctuation,
    }
}

namespace Crosstales.BWF
{
    using Crosstales.BWF.Model.Enum;

    /// <summary>
    /// Finds and replaces the words of its sources. Only the bad-word part of the mask filters: the domain,
    /// capitalization and punctuation filters have no lists in the stand-in.
    /// </summary>
    public partial class BWFManager : Crosstales.Common.Util.Singleton<BWFManager>
    {
        private static readonly Dictionary<string, string[]> sources = new Dictionary<string, string[]>();

        public string ReplaceCharacters = "*";

        public bool isReady
        {
            get { return true; }
        }

        /// <summary>Stand-in hook: adds (or replaces) a named list of bad words.</summary>
        public static void AddSourceStandIn(string sourceName, params string[] badWords)
        {
            lock (sources)
            {
                sources[sourceName] = badWords.Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();
            }
        }

        /// <summary>Stand-in hook: removes every list.</summary>
        public static void ClearSourcesStandIn()
        {
            lock (sources)
            {
                sources.Clear();
            }
        }

        private static string[] Words(string[] sourceNames)
        {
            lock (sources)
            {
                IEnumerable<KeyValuePair<string, string[]>> chosen = sources;
                if (sourceNames != null && sourceNames.Length > 0)
                {
                    chosen = sources.Where(s => sourceNames.Contains(s.Key));
                }
                return chosen.SelectMany(s => s.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        private static Regex BadWordRegex(string[] sourceNames)
        {
            string[] words = Words(sourceNames);
            if (words.Length == 0)
            {
                return null;
            }
            string pattern = @"\b(" + string.Join("|", words.Select(Regex.Escape)) + @")\b";
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public bool Contains(string text, ManagerMask mask = ManagerMask.All, params string[] sourceNames)
        {
            Regex regex = (mask & ManagerMask.BadWord) != 0 ? BadWordRegex(sourceNames) : null;
            return regex != null && !string.IsNullOrEmpty(text) && regex.IsMatch(text);
        }

        /// <summary>
        /// Replaces each bad word with as many replace characters as it has letters.
        /// </summary>
        public string ReplaceAll(string text, ManagerMask mask = ManagerMask.All, params string[] sourceNames)
        {
            Regex regex = (mask & ManagerMask.BadWord) != 0 ? BadWordRegex(sourceNames) : null;
            if (regex == null || string.IsNullOrEmpty(text))
            {
                return text;
            }
            return regex.Replace(text, match =>
            {
                string replacement = string.IsNullOrEmpty(ReplaceCharacters) ? "*" : ReplaceCharacters;
                StringBuilder builder = new StringBuilder();
                while (builder.Length < match.Length)
                {
                    builder.Append(replacement);
                }
                return builder.ToString(0, match.Length);
            });
        }
    }
}
