// Stand-in for the game's localisation (RoR2.Language; not the game's code): token -> text tables per language;
// a missing token reads as the token itself. R2API's LanguageAPI stand-in feeds it through Language.SetString.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        static readonly Dictionary<string, Language> languagesByName = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> stringsByToken = new();

        public const string englishLanguageName = "en";
        public readonly string name;
        public static Language english { get; } = GetOrCreateLanguage(englishLanguageName);
        public static Language currentLanguage { get; } = english;

        Language(string name) { this.name = name; }

        public static Language FindLanguageByName(string languageName) =>
            languageName != null && languagesByName.TryGetValue(languageName, out var language) ? language : null;

        public static Language GetOrCreateLanguage(string languageName)
        {
            var language = FindLanguageByName(languageName);
            if (language != null) return language;
            language = new Language(languageName);
            languagesByName[languageName] = language;
            return language;
        }

        public void SetStringByToken(string token, string localizedString) { if (token != null) stringsByToken[token] = localizedString ?? ""; }

        // The token's text in this language, else English, else the token itself.
        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (stringsByToken.TryGetValue(token, out var text)) return text;
            if (this != english && english.stringsByToken.TryGetValue(token, out text)) return text;
            return token;
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetString(string token, string language) => GetOrCreateLanguage(language).GetLocalizedStringByToken(token);

        // Stand-in entry point for LanguageAPI: sets the token's text in `language` (default English).
        public static void SetString(string token, string text, string language = null) =>
            GetOrCreateLanguage(string.IsNullOrEmpty(language) ? englishLanguageName : language).SetStringByToken(token, text);

        public override string ToString() => name;
    }
}
