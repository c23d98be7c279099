// Stand-in for the game's assembly (RoR2): languages and their token tables, the world layer and
// the application's load flag. Written for this project so the plug-in can run outside the game;
// own code, shaped after the calls its callers in src/ make.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>A language's token table; english ("en") is also the first current language.</summary>
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);

        public readonly string name;

        public static Language english { get; }
        public static Language currentLanguage { get; private set; }
        public static string currentLanguageName => currentLanguage?.name ?? string.Empty;
        public static event Action onCurrentLanguageChanged;

        static Language()
        {
            english = FindOrCreate("en");
            currentLanguage = english;
        }

        private Language(string name) => this.name = name;

        /// <summary>Makes the named language current, creating it if needed, and raises onCurrentLanguageChanged.</summary>
        public static void SetCurrentLanguage(string newCurrentLanguageName)
        {
            currentLanguage = FindOrCreate(newCurrentLanguageName);
            onCurrentLanguageChanged?.Invoke();
        }

        private static Language FindOrCreate(string languageName)
        {
            if (!languages.TryGetValue(languageName, out var language))
                languages.Add(languageName, language = new Language(languageName));
            return language;
        }

        public void SetStringByToken(string token, string value) => strings[token] = value;

        /// <summary>The string set for the token in this language, or the token itself.</summary>
        public string GetString(string token) => token != null && strings.TryGetValue(token, out var value) ? value : token;
    }

    /// <summary>A physics layer with its single-layer mask.</summary>
    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex(11);

        public readonly int intVal;
        public readonly LayerMask mask;

        private LayerIndex(int layer)
        {
            intVal = layer;
            mask = 1 << layer;
        }
    }

    public static class RoR2Application
    {
        /// <summary>Set by the host once the game has finished loading.</summary>
        public static bool loadFinished;
    }
}
