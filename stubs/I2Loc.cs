/*
 * Stand-in for the game's I2 Localization, with only the members that the plug-in and the example
 * host call. A source keeps each term's own texts the first time its dictionary sees the term, and
 * a language load writes them back, as a language load in the game brings back the original strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace I2.Loc
{
    public class TermData
    {
        public string Term;
        public string[] Languages;
    }

    public class LanguageSourceData
    {
        public List<TermData> mTerms = new List<TermData>();
        private readonly List<string> languages;
        private readonly Dictionary<string, TermData> dictionary = new Dictionary<string, TermData>();
        private readonly Dictionary<TermData, string[]> ownTexts = new Dictionary<TermData, string[]>();

        public LanguageSourceData(params string[] languages)
        {
            this.languages = languages.ToList();
        }

        public List<string> GetLanguages() => languages;

        public int GetLanguageIndex(string language) => languages.IndexOf(language);

        // The patched methods are kept from inlining, so that a Harmony postfix always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDictionary()
        {
            dictionary.Clear();
            foreach (var term in mTerms)
            {
                dictionary[term.Term] = term;
                ownTexts.TryAdd(term, (string[])term.Languages.Clone());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLanguage(int languageIndex)
        {
            foreach (var term in mTerms)
                if (ownTexts.TryGetValue(term, out var texts))
                    term.Languages[languageIndex] = texts[languageIndex];
        }

        internal TermData Find(string term) => dictionary.TryGetValue(term, out var data) ? data : null;
    }

    public class LanguageSourceAsset : ScriptableObject
    {
        public LanguageSourceData mSource;
    }

    public static class LocalizationManager
    {
        public static List<LanguageSourceData> Sources = new List<LanguageSourceData>();
        public static string CurrentLanguage { get; set; }
        /// <summary>Raised by LocalizeAll; the game's screen redraws its texts through it.</summary>
        public static event Action OnLocalizeEvent;

        public static void AddSource(LanguageSourceData source)
        {
            Sources.Add(source);
            source.UpdateDictionary();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetLanguageAndCode(string LanguageName, string LanguageCode)
        {
            foreach (var source in Sources)
            {
                int index = source.GetLanguageIndex(LanguageName);
                if (index >= 0)
                    source.LoadLanguage(index);
            }
            CurrentLanguage = LanguageName;
            LocalizeAll(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTranslation(string Term) => Translate(Term);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTermTranslation(string Term) => Translate(Term);

        /// <summary>The current language's text from the first source that holds the term, else null.</summary>
        private static string Translate(string term)
        {
            foreach (var source in Sources)
            {
                var data = source.Find(term);
                if (data == null)
                    continue;
                int index = source.GetLanguageIndex(CurrentLanguage);
                return index >= 0 ? data.Languages[index] : null;
            }
            return null;
        }

        public static void LocalizeAll(bool Force)
        {
            OnLocalizeEvent?.Invoke();
        }
    }
}
