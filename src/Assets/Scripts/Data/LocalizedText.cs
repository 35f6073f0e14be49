/*
 * A serializable set of Japanese, English and Simplified Chinese strings. Resolve picks the string
 * for a language, falls back to Japanese when that string is blank, and falls back to the caller's
 * string when Japanese is blank too.
 */
using System;
using Game.Systems;

namespace Game.Data
{
    [Serializable]
    public struct LocalizedText
    {
        [UnityEngine.TextArea(1, 4)]
        [UnityEngine.SerializeField] private string japanese;

        [UnityEngine.TextArea(1, 4)]
        [UnityEngine.SerializeField] private string english;

        [UnityEngine.TextArea(1, 4)]
        [UnityEngine.SerializeField] private string chineseSimplified;

        public string Japanese => japanese;
        public string English => english;
        public string ChineseSimplified => chineseSimplified;

        /// <summary>
        /// Reads the current language from GameSettingsState on every call, so a change of language
        /// takes effect at the next call.
        /// </summary>
        public string Resolve(string fallback)
        {
            return Resolve(GameSettingsState.Language, fallback);
        }

        /// <summary>
        /// The order is the requested language, then Japanese, then fallback, and whitespace-only
        /// strings count as empty. For example, with English requested, english "  " and japanese
        /// "はい", the result is "はい". Japanese and any language not listed go straight to the
        /// default branch.
        /// </summary>
        public string Resolve(GameLanguage language, string fallback)
        {
            switch (language)
            {
                case GameLanguage.English:
                    return string.IsNullOrWhiteSpace(english)
                        ? ResolveJapaneseOrFallback(fallback)
                        : english;
                case GameLanguage.ChineseSimplified:
                    return string.IsNullOrWhiteSpace(chineseSimplified)
                        ? ResolveJapaneseOrFallback(fallback)
                        : chineseSimplified;
                default:
                    return ResolveJapaneseOrFallback(fallback);
            }
        }

        private string ResolveJapaneseOrFallback(string fallback)
        {
            return string.IsNullOrWhiteSpace(japanese) ? fallback : japanese;
        }
    }
}
