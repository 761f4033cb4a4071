/*
 * Defines the fixed set of player awards and the stored record of an award a player earned. A
 * static catalog registers each award in its static constructor with German and English texts, a
 * category, an optional tier, a sort priority, an implemented flag and the position of its icon in
 * a shared trophy atlas. Icons are cut from that atlas on first request and cached per atlas
 * position, while one award takes its icon from a separate texture. Definitions expose a localized
 * name, description and sprite by calling back into the catalog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    /// <summary>
    /// Serializable record of one earned award: id, type and tier default to empty strings, while
    /// SeasonId has no default and stays null unless set; Year and Month are nullable properties
    /// rather than fields.
    /// </summary>
    [Serializable]
    public sealed class PlayerAwardData
    {
        public string AwardId = string.Empty;
        public string AwardType = string.Empty;
        public string Tier = string.Empty;
        public DateTime FirstEarnedAt;
        public DateTime LastEarnedAt;
        public int Count;
        public string SeasonId;
        public int? Year { get; set; }
        public int? Month { get; set; }
    }

    /// <summary>
    /// Read-only description of one award; AtlasIndex picks the icon cell in the trophy atlas, and
    /// -1 marks the award whose icon comes from its own resource.
    /// </summary>
    public sealed class AwardDefinition
    {
        public readonly string Id;
        public readonly string GermanName;
        public readonly string EnglishName;
        public readonly string GermanDescription;
        public readonly string EnglishDescription;
        public readonly AwardCategory Category;
        public readonly string Tier;
        public readonly int SortPriority;
        public readonly bool IsImplemented;
        internal readonly int AtlasIndex;

        internal AwardDefinition(string id, string de, string en, string descriptionDe,
            string descriptionEn, AwardCategory category, string tier, int priority,
            int atlasIndex, bool isImplemented)
        {
            Id = id;
            GermanName = de;
            EnglishName = en;
            GermanDescription = descriptionDe;
            EnglishDescription = descriptionEn;
            Category = category;
            Tier = tier;
            SortPriority = priority;
            AtlasIndex = atlasIndex;
            IsImplemented = isImplemented;
        }

        /// <summary>
        /// Which language is shown is decided by Localization.T, which receives both texts.
        /// </summary>
        public string Name => Localization.T(GermanName, EnglishName);
        public string Description => Localization.T(GermanDescription, EnglishDescription);
        /// <summary>
        /// Resolved on each access through the catalog, which creates and caches the sprite on
        /// first use.
        /// </summary>
        public Sprite Sprite => AwardCatalog.SpriteFor(this);
    }

    public static class AwardCatalog
    {
        private const string AtlasResource = "pokale-auszeichnungen/ArcBattle-Pokale-Auszeichnungen";
        private const string FounderBadgeResource = "pokale-auszeichnungen/founder-badge";
        /// <summary>
        /// Keyed by award id with ordinal comparison, so ids are case-sensitive, and registering
        /// the same id twice throws from Dictionary.Add.
        /// </summary>
        private static readonly Dictionary<string, AwardDefinition> Definitions =
            new Dictionary<string, AwardDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by atlas index rather than award id, so awards sharing an index share one sprite
        /// object, named after whichever award requested it first.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();
        private static Texture2D atlas;
        private static Sprite founderBadgeSprite;

        /// <summary>
        /// Atlas indices run from 0 to 26, and several awards reuse a cell: monthly-second and
        /// yearly-second both use 1, the two faction pairs share 5 and 6, and the three
        /// match-veteran tiers all use 17.
        /// </summary>
        static AwardCatalog()
        {
            Add("monthly-winner", "Monatssieger", "Monthly Winner",
                "Platz 1 in einem abgeschlossenen Monatsranking.",
                "Rank 1 in a completed monthly ranking.", AwardCategory.Ranking, "Gold", 300, 0, true);
            Add("monthly-second", "Monatsplatz 2", "Monthly Runner-up",
                "Platz 2 in einem abgeschlossenen Monatsranking.",
                "Rank 2 in a completed monthly ranking.", AwardCategory.Ranking, "Silver", 240, 1, true);
            Add("monthly-third", "Monatsplatz 3", "Monthly Third",
                "Platz 3 in einem abgeschlossenen Monatsranking.",
                "Rank 3 in a completed monthly ranking.", AwardCategory.Ranking, "Bronze", 230, 2, true);
            Add("yearly-winner", "Jahressieger", "Yearly Winner",
                "Platz 1 in einem abgeschlossenen Jahresranking.",
                "Rank 1 in a completed yearly ranking.", AwardCategory.Ranking, "Gold", 500, 3, true);
            Add("yearly-second", "Jahresplatz 2", "Yearly Runner-up",
                "Platz 2 in einem abgeschlossenen Jahresranking.",
                "Rank 2 in a completed yearly ranking.", AwardCategory.Ranking, "Silver", 420, 1, true);
            Add("yearly-third", "Jahresplatz 3", "Yearly Third",
                "Platz 3 in einem abgeschlossenen Jahresranking.",
                "Rank 3 in a completed yearly ranking.", AwardCategory.Ranking, "Bronze", 380, 2, true);
            Add("yearly-faction-best-helion", "Helion Commander des Jahres", "Helion Commander of the Year",
                "Bester Helion-Kommandant eines abgeschlossenen Jahres.",
                "Highest-ranked Helion commander of a completed year.",
                AwardCategory.Ranking, "", 360, 6, true);
            Add("yearly-faction-best-dominion", "Dominion Commander des Jahres", "Dominion Commander of the Year",
                "Bester Dominion-Kommandant eines abgeschlossenen Jahres.",
                "Highest-ranked Dominion commander of a completed year.",
                AwardCategory.Ranking, "", 360, 5, true);
            Add("tournament-winner", "Turniersieger", "Tournament Winner",
                "Sieger eines abgeschlossenen Turniers.",
                "Winner of a completed tournament.", AwardCategory.Ranking, "", 280, 4, false);
            Add("faction-best-dominion", "Fraktionsbester Dominion", "Dominion Faction Best",
                "Bestplatzierter Dominion-Kommandant eines abgeschlossenen Zeitraums.",
                "Highest-ranked Dominion commander in a completed period.",
                AwardCategory.Ranking, "", 260, 5, true);
            Add("faction-best-helion", "Fraktionsbester Helion", "Helion Faction Best",
                "Bestplatzierter Helion-Kommandant eines abgeschlossenen Zeitraums.",
                "Highest-ranked Helion commander in a completed period.",
                AwardCategory.Ranking, "", 260, 6, true);
            Add("season-champion", "Saison-Champion", "Season Champion",
                "Sieger einer abgeschlossenen Saison.",
                "Winner of a completed season.", AwardCategory.Ranking, "", 400, 7, false);

            // Tiered awards share a name stem and differ by tier string and priority, rising from
            // 110 for bronze to 180 for legendary.
            Add("pvp-veteran-bronze", "PvP-Veteran Bronze", "PvP Veteran Bronze",
                "50 PvP-Siege.", "50 PvP wins.", AwardCategory.Combat, "Bronze", 110, 8, true);
            Add("pvp-veteran-silver", "PvP-Veteran Silber", "PvP Veteran Silver",
                "250 PvP-Siege.", "250 PvP wins.", AwardCategory.Combat, "Silver", 120, 9, true);
            Add("pvp-veteran-gold", "PvP-Veteran Gold", "PvP Veteran Gold",
                "500 PvP-Siege.", "500 PvP wins.", AwardCategory.Combat, "Gold", 130, 10, true);
            Add("pvp-veteran-platinum", "PvP-Veteran Platin", "PvP Veteran Platinum",
                "1.000 PvP-Siege.", "1,000 PvP wins.", AwardCategory.Combat, "Platinum", 140, 11, true);
            Add("pvp-veteran-legendary", "PvP-Veteran Legendär", "PvP Veteran Legendary",
                "2.500 PvP-Siege.", "2,500 PvP wins.", AwardCategory.Combat, "Legendary", 180, 12, true);
            Add("win-streak", "Siegesserie", "Win Streak", "10 PvP-Siege in Folge.",
                "10 consecutive PvP wins.", AwardCategory.Combat, "", 150, 13, true);
            Add("undefeated", "Unbezwungen", "Undefeated", "Ein abgeschlossener Monat ohne Niederlage.",
                "A completed month without a loss.", AwardCategory.Combat, "", 190, 14, false);
            Add("tactician", "Taktiker", "Tactician", "Mindestens 75 % Siegquote nach 20 Matches.",
                "At least a 75% win rate after 20 matches.", AwardCategory.Combat, "", 145, 15, true);
            Add("giant-killer", "Giant Killer", "Giant Killer",
                "Einen Gegner mit mindestens 500 mehr Rankingpunkten besiegt.",
                "Defeated an opponent rated at least 500 points higher.",
                AwardCategory.Combat, "", 170, 16, true);
            Add("match-veteran-bronze", "Veteran I", "Veteran I", "100 Matches gespielt.",
                "Played 100 matches.", AwardCategory.Combat, "Bronze", 80, 17, true);
            Add("match-veteran-silver", "Veteran II", "Veteran II", "500 Matches gespielt.",
                "Played 500 matches.", AwardCategory.Combat, "Silver", 90, 17, true);
            Add("match-veteran-gold", "Veteran III", "Veteran III", "1.000 Matches gespielt.",
                "Played 1,000 matches.", AwardCategory.Combat, "Gold", 100, 17, true);

            Add("alliance-champion", "Allianz-Champion", "Alliance Champion",
                "Mit einer Allianz einen Wettbewerb gewonnen.",
                "Won a competition with an alliance.", AwardCategory.Alliance, "", 210, 18, false);
            Add("alliance-veteran", "Allianz-Veteran", "Alliance Veteran",
                "Langjähriger Einsatz für eine Allianz.",
                "Long-standing service to an alliance.", AwardCategory.Alliance, "", 105, 19, false);
            Add("team-player", "Teamplayer", "Team Player", "Aktives Mitglied einer Allianz.",
                "Active member of an alliance.", AwardCategory.Alliance, "", 70, 20, true);
            Add("diplomat", "Diplomat", "Diplomat", "Besondere diplomatische Leistung.",
                "Special diplomatic achievement.", AwardCategory.Alliance, "", 125, 21, false);

            Add("researcher", "Forscher", "Researcher", "Forschungs-Events oder -Missionen abgeschlossen.",
                "Completed research events or missions.", AwardCategory.Special, "", 75, 22, false);
            Add("logistician", "Logistiker", "Logistician", "Besondere Leistung in der Ressourcenlogistik.",
                "Special achievement in resource logistics.", AwardCategory.Special, "", 75, 23, false);
            Add("strategist", "Stratege", "Strategist", "Besondere strategische Leistung.",
                "Special strategic achievement.", AwardCategory.Special, "", 135, 24, false);
            Add("explorer", "Entdecker", "Explorer", "Eine Sondermission abgeschlossen.",
                "Completed a special mission.", AwardCategory.Special, "", 115, 25, false);
            Add("legacy", "Legacy", "Legacy", "Historische Saison- oder Legacy-Auszeichnung.",
                "Historic season or legacy award.", AwardCategory.Special, "", 220, 26, false);
            // Not part of the trophy atlas: loaded from its own resource
            // (pokale-auszeichnungen/founder-badge).
            Add("kickstarter-founder", "Founder", "Founder", "Exklusive Kickstarter-Founder-Auszeichnung.",
                "Exclusive Kickstarter Founder award.", AwardCategory.Special, "Kickstarter",
                600, -1, true);
        }

        /// <summary>
        /// A null id is looked up as an empty string, which matches no registered award, so the
        /// call returns false instead of throwing.
        /// </summary>
        public static bool TryGet(string id, out AwardDefinition definition)
        {
            return Definitions.TryGetValue(id ?? string.Empty, out definition);
        }

        public static IEnumerable<AwardDefinition> All => Definitions.Values;

        /// <summary>
        /// Returns null for a null definition or when the needed texture cannot be loaded; a failed
        /// load is not cached, so it is retried on the next call.
        /// </summary>
        internal static Sprite SpriteFor(AwardDefinition definition)
        {
            if (definition == null) return null;
            // This award is matched by id, and its sprite is cached in its own field, outside the
            // index-keyed cache.
            if (definition.Id == "kickstarter-founder")
            {
                if (founderBadgeSprite != null) return founderBadgeSprite;
                Texture2D texture = Resources.Load<Texture2D>(FounderBadgeResource);
                if (texture == null) return null;
                founderBadgeSprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                founderBadgeSprite.name = definition.Id;
                return founderBadgeSprite;
            }
            if (Sprites.TryGetValue(definition.AtlasIndex, out Sprite sprite)) return sprite;
            // The shared atlas is loaded on first need and kept in a static field for every later
            // award.
            if (atlas == null) atlas = Resources.Load<Texture2D>(AtlasResource);
            if (atlas == null) return null;
            Rect rect = AtlasRect(definition.AtlasIndex, atlas.width, atlas.height);
            // Pivot at the cell center, 100 pixels per unit.
            sprite = Sprite.Create(atlas, rect, new Vector2(0.5f, 0.5f), 100f);
            sprite.name = definition.Id;
            Sprites[definition.AtlasIndex] = sprite;
            return sprite;
        }

        /// <summary>
        /// Indices 0–7 use the first row, 8–17 the second and 18 upward the third, each row with
        /// its own cell size. A cell is centered on its row's x position, and every value is scaled
        /// by the loaded size relative to 1536×1024. For index 9 on a 1536×1024 atlas: i = 1, x =
        /// 220 − 70 = 150, giving Rect(150, 405, 140, 190).
        /// </summary>
        private static Rect AtlasRect(int index, int width, int height)
        {
            // Coordinates were derived from the original 1536×1024 asset and are scaled
            // to the loaded atlas size.
            float sx = width / 1536f;
            float sy = height / 1024f;
            float[] starX;
            float top, cellWidth, cellHeight;
            int i;
            if (index < 8)
            {
                starX = new float[] { 105, 295, 445, 625, 815, 1020, 1225, 1430 };
                i = index; top = 690; cellWidth = 170; cellHeight = 225;
            }
            else if (index < 18)
            {
                starX = new float[] { 85, 220, 365, 510, 655, 815, 965, 1135, 1285, 1445 };
                i = index - 8; top = 405; cellWidth = 140; cellHeight = 190;
            }
            else
            {
                starX = new float[] { 105, 275, 435, 600, 750, 910, 1070, 1230, 1410 };
                i = index - 18; top = 115; cellWidth = 155; cellHeight = 175;
            }
            return new Rect((starX[i] - cellWidth * 0.5f) * sx, top * sy,
                cellWidth * sx, cellHeight * sy);
        }

        /// <summary>
        /// Creates the definition under its own id, so an award's dictionary key and its Id always
        /// agree.
        /// </summary>
        private static void Add(string id, string de, string en, string descriptionDe,
            string descriptionEn, AwardCategory category, string tier, int priority,
            int atlasIndex, bool isImplemented) =>
            Definitions.Add(id, new AwardDefinition(id, de, en, descriptionDe, descriptionEn,
                category, tier, priority, atlasIndex, isImplemented));
    }
}
