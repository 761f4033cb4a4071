/*
 * Stores the current UI language in PlayerPrefs and picks between German and English text.
 * Initialize loads the stored value; until it runs, Current is English.
 */
using UnityEngine;

namespace ArchBattle
{
    public static class Localization
    {
        private const string LanguageKey = "ArchBattle.Language";
        private const string LanguageVersionKey = "ArchBattle.LanguageVersion";
        public const GameLanguage DefaultLanguage = GameLanguage.English;
        public static void Initialize()
        {
            // Migrate the previous German default exactly once so English becomes the
            // startup language without overriding a player's later explicit selection.
            if (PlayerPrefs.GetInt(LanguageVersionKey, 0) < 1)
            {
                PlayerPrefs.SetInt(LanguageKey, (int)DefaultLanguage);
                PlayerPrefs.SetInt(LanguageVersionKey, 1);
                PlayerPrefs.Save();
            }
            // English is used when no language has been stored.
            current = (GameLanguage)PlayerPrefs.GetInt(LanguageKey, (int)DefaultLanguage);
        }

        public static GameLanguage Current
        {
            get => current;
            // Setting the language also writes version 1, so a later Initialize keeps this choice.
            // The value is saved at once.
            set { current = value; PlayerPrefs.SetInt(LanguageKey, (int)value);
                PlayerPrefs.SetInt(LanguageVersionKey, 1); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// German text is returned only for German; any other language gets the English text.
        /// </summary>
        public static string T(string german, string english) => Current == GameLanguage.German ? german : english;

        public static string UnitName(UnitType type)
        {
            switch (type)
            {
                case UnitType.Mech: return "Mech";
                case UnitType.Tank: return "Tank";
                case UnitType.Scout: return Current == GameLanguage.German ? "Späher" : "Scout";
                case UnitType.Artillery: return Current == GameLanguage.German ? "Artillerie" : "Artillery";
                case UnitType.Aircraft: return Current == GameLanguage.German ? "Flugzeug" : "Aircraft";
                case UnitType.Soldier: return Current == GameLanguage.German ? "Soldat" : "Soldier";
                // Any type not listed above, HQ included, returns "HQ".
                default: return "HQ";
            }
        }

        private static GameLanguage current = GameLanguage.English;
    }
}
