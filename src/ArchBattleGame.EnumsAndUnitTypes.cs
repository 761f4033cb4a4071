/*
 * Holds the battle game's shared data model: editor and screen enums, officer settings built from
 * fixed id tables, special tile settings, per-unit state with cargo handling, base unit stats, and
 * small value structs for grid positions, scored moves and air strike outcomes.
 * OfficerCatalog.Create builds a template OfficerUnitSettings, UnitState.ApplyOfficer clones it
 * onto a unit, and UnitRules.For(UnitState) then reads the officer's derived Stats instead of the
 * base table. Fields marked NonSerialized are skipped by Unity serialization, so round counters,
 * buffs and cargo links exist only while the battle runs.
 */
namespace ArchBattle {
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public sealed partial class ArchBattleGame : MonoBehaviour {
        /// <summary>
        /// These enums are private to ArchBattleGame, so only its partial parts can use them.
        /// </summary>
        private enum MapCreatorTab { Map, Mission, Story }
        private enum MapCreatorTool { Terrain, Special, SpecialConfig, Boost, Unit, Select, Erase }
        private enum ObstacleType { Wall, EnergyCrate, ShieldBarrier, FuelRack, DamagedBus, CrashedShuttle, Gate, Transformer, Container }
        private enum TerrainDropdownGroup { None, General, City, Elements }
        private enum ScreenMode { Menu, Help, Admin, AccountManagement, RewardAdministration, CreditsAdministration, ArmyDesigner, MessagingAdministration, OnlineMessagingAdministration, GlobalSystemMessageAdministration, AnnouncementAdministration, BugReportAdministration, BotAdministration, MapCreator, Board, Arena, Victory }
        private enum OnlineMessagingField { None, Webhook, MessageGerman, MessageEnglish, SystemGerman, SystemEnglish }
        private enum CreatorTextField { None, Name, TitleGerman, TitleEnglish, BriefingGerman, BriefingEnglish, ObjectivesGerman, ObjectivesEnglish, StatusGerman, StatusEnglish, TriggerNotes, ChapterStoryGerman, ChapterStoryEnglish, StoryGerman, StoryEnglish, OfficerRetreatGerman, OfficerRetreatEnglish }
    }
    /// <summary>
    /// Stats is rebuilt on every read and is not stored. Attack and Defence drop by one and are
    /// floored at 0, Move is floored at 0 and Hp at 1. The default 5/5/2/8 gives 4/4/2/8, and MaxHp
    /// 0 still gives 1 Hp.
    /// </summary>
    [System.Serializable] public sealed class OfficerUnitSettings { public UnitStats Stats => new UnitStats(DisplayName, Mathf.Max(0, Attack - 1), Mathf.Max(0, Defence - 1), Mathf.Max(0, Move), Mathf.Max(1, MaxHp)); public string OfficerId = string.Empty, DisplayName = string.Empty, SpriteResourcePath = string.Empty;
        /// <summary>
        /// Makes a copy by round-tripping through JsonUtility, so only fields Unity serializes
        /// carry over. The computed Stats property is rebuilt from them on the copy.
        /// </summary>
        public OfficerUnitSettings Clone() { string Json = JsonUtility.ToJson(this); return JsonUtility.FromJson<OfficerUnitSettings>(Json); }
        public int Attack = 5, Defence = 5, Move = 2, MaxHp = 8;
        public int EntryRound = 1, RetreatRound = 0, AirStrikeInterval = 3, AirStrikeLimit = 3, CargoCapacity = 0;
        public int ElaraFirstEntryInfantry = 4, ElaraLaterEntryInfantry = 4, ElaraReturnDelay = 3;
        public int TaliaDroneCooldown = 5, TaliaDroneDebuffDuration = 3;
        public OfficerDefeatMode DefeatMode = OfficerDefeatMode.Retreat;
        public string RetreatStatusGerman = string.Empty, RetreatStatusEnglish = string.Empty;
    }
    /// <summary>
    /// OfficersPerFaction must match the length of the four id and name arrays below. Only the
    /// first SelectableOfficersPerFaction slots, indices 0 to 5, count as selectable.
    /// </summary>
    public static class OfficerCatalog { public const string CassianVeyr = "cassian-veyr", DariusKane = "darius-kane", JarekTal = "jarek-tal", KaelDraven = "kael-draven", VarekThorne = "varek-thorne", NyxVar = "nyx-var", SeleneKrynn = "selene-krynn", MaraVex = "mara-vex", MarcusRhen = "marcus-rhen", ElaraVoss = "elara-voss", LyraSen = "lyra-sen", TaliaRourke = "talia-rourke"; public const int MarcusAirStrikeDamage = 3, OfficersPerFaction = 8, SelectableOfficersPerFaction = 6;
        /// <summary>
        /// Any index outside 0..7 returns an empty string rather than throwing. Otherwise enemy
        /// picks the Dominion table and false picks the Alliance table.
        /// </summary>
        public static string Id(bool enemy, int index) => index < 0 || index >= OfficersPerFaction ? string.Empty : enemy ? EnemyIds[index] : AllianceIds[index];
        public static string Name(bool enemy, int index) => index < 0 || index >= OfficersPerFaction ? string.Empty : enemy ? EnemyNames[index] : AllianceNames[index];
        public static bool IsSelectable(int index) => index >= 0 && index < SelectableOfficersPerFaction;
        /// <summary>
        /// Searches the Alliance ids first, then the Enemy ids. An unknown or null id leaves index
        /// at -1 and enemy false, and returns false.
        /// </summary>
        public static bool TryLocate(string officerId, out bool enemy, out int index) { index = Array.IndexOf(AllianceIds, officerId); if (index >= 0) { enemy = false; return true; } index = Array.IndexOf(EnemyIds, officerId); enemy = index >= 0; return index >= 0; }

        /// <summary>
        /// Relies on slot order within each faction: selectable slots 3 to 5 report true, 0 to 2
        /// report false. elara-voss at Alliance index 3 gives true. Unknown ids and slots 6 or 7
        /// return false and leave female false.
        /// </summary>
        public static bool TryGetFemale(string officerId, out bool female) { female = false; if (!TryLocate(officerId, out bool enemy, out int index) || index >= SelectableOfficersPerFaction) return false; female = index >= 3; return true; }
        /// <summary>
        /// Returns null for ids not in either table, so callers must check before use.
        /// </summary>
        public static OfficerUnitSettings Create(string officerId) { if (!TryLocate(officerId, out bool enemy, out int index)) return null; string OfficerName = Name(enemy, index);
            // Every officer starts from these shared defaults, and the retreat texts are built
            // from the display name. Slots 7 and 8 of each faction keep exactly these values and
            // get no sprite path.
            OfficerUnitSettings Settings = new OfficerUnitSettings { OfficerId = officerId, DisplayName = OfficerName, Attack = 5, Defence = 5, Move = 2, MaxHp = 8, EntryRound = 1, RetreatRound = 0, DefeatMode = OfficerDefeatMode.Retreat, RetreatStatusGerman = $"{OfficerName} zieht sich aus der Mission zurück.", RetreatStatusEnglish = $"{OfficerName} withdraws from the mission." };
            // Per-officer overrides on top of the defaults. Kael Draven's Attack 6 and MaxHp 9
            // become Stats 5 attack and 9 hp. Selene Krynn takes the Soldier attack of 2, which
            // Stats lowers to 1, and Move 10. Lyra Sen takes the Scout move of 3. Darius Kane and
            // Elara Voss get CargoCapacity 4, which UnitState.CargoCapacity turns into real
            // transport space.
            if (officerId == CassianVeyr) { Settings.SpriteResourcePath = "Units/cassian-veyr-arc-circle"; Settings.RetreatStatusGerman = "Cassian Veyr verlässt den Arc-Kreis und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Cassian Veyr leaves the Arc circle and withdraws from the mission."; } else if (officerId == KaelDraven) { Settings.SpriteResourcePath = "Units/kael-draven-command-tank"; Settings.Attack = 6; Settings.MaxHp = 9; Settings.RetreatStatusGerman = "Kael Draven bricht den Angriff ab und zieht sich mit seinem Kommandopanzer zurück."; Settings.RetreatStatusEnglish = "Kael Draven breaks off the attack and withdraws in his command tank."; } else if (officerId == VarekThorne) { Settings.SpriteResourcePath = "Units/varke-thorne"; Settings.Attack = 6; Settings.RetreatStatusGerman = "Varek Thorne stellt das Artilleriefeuer ein und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Varek Thorne ceases artillery fire and withdraws from the mission."; } else if (officerId == NyxVar) { Settings.SpriteResourcePath = "Units/nyx-var"; Settings.RetreatStatusGerman = "Nyx Var löst ihre Illusionen auf und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Nyx Var dissolves her illusions and withdraws from the mission."; } else if (officerId == SeleneKrynn) { Settings.SpriteResourcePath = "Units/selene-krynn"; Settings.Attack = UnitRules.For(UnitType.Soldier).Attack; Settings.Move = 10; Settings.RetreatStatusGerman = "Selene Krynn bricht den Luftkampf ab und zieht sich mit ihrem Fighter zurück."; Settings.RetreatStatusEnglish = "Selene Krynn breaks off the aerial engagement and withdraws in her fighter."; } else if (officerId == MaraVex) { Settings.SpriteResourcePath = "Units/mara-vex"; Settings.RetreatStatusGerman = "Mara Vex bricht den Übernahmeversuch ab und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Mara Vex aborts the takeover attempt and withdraws from the mission."; } else if (officerId == DariusKane) { Settings.SpriteResourcePath = "Units/darius-kane-troop-transport"; Settings.CargoCapacity = 4; Settings.RetreatStatusGerman = "Darius Kane zieht sich mit seinem Truppentransporter aus der Mission zurück."; Settings.RetreatStatusEnglish = "Darius Kane withdraws from the mission in his troop transport."; } else if (officerId == MarcusRhen) { Settings.SpriteResourcePath = "Units/marcus-rhen"; Settings.AirStrikeInterval = 3; Settings.AirStrikeLimit = 3; Settings.RetreatStatusGerman = "Marcus Rhen bricht die Luftunterstützung ab und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Marcus Rhen calls off air support and withdraws from the mission."; } else if (officerId == JarekTal) { Settings.SpriteResourcePath = "Units/jarek-tal-command-tank"; Settings.RetreatStatusGerman = "Jarek Tal zieht sich mit seinem Kommandopanzer aus der Mission zurück."; Settings.RetreatStatusEnglish = "Jarek Tal withdraws from the mission in his command tank."; } else if (officerId == ElaraVoss) { Settings.SpriteResourcePath = "Units/elara-voss"; Settings.CargoCapacity = 4; Settings.ElaraFirstEntryInfantry = Settings.ElaraLaterEntryInfantry = 4; Settings.ElaraReturnDelay = 3; Settings.RetreatStatusGerman = "Elara Voss zieht sich nach dem Absetzen der Infanterie vorübergehend zurück."; Settings.RetreatStatusEnglish = "Elara Voss temporarily withdraws after deploying the infantry."; } else if (officerId == LyraSen) { Settings.SpriteResourcePath = "Units/lyra-sen"; Settings.Move = UnitRules.For(UnitType.Scout).Move; Settings.RetreatStatusGerman = "Lyra Sen schließt ihre Gate-Verbindung und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Lyra Sen closes her gate connection and withdraws from the mission."; } else if (officerId == TaliaRourke) { Settings.SpriteResourcePath = "Units/talia-rourke"; Settings.TaliaDroneCooldown = 5; Settings.TaliaDroneDebuffDuration = 3; Settings.RetreatStatusGerman = "Talia Rourke bricht die Infiltration ab und zieht sich aus der Mission zurück."; Settings.RetreatStatusEnglish = "Talia Rourke aborts the infiltration and withdraws from the mission."; }
            return Settings; }
        /// <summary>
        /// Ids and names are parallel arrays, so a slot index must point to the same officer in
        /// both tables of a faction.
        /// </summary>
        private static readonly string[] AllianceIds = { "darius-kane", "marcus-rhen", "jarek-tal", "elara-voss", "lyra-sen", "talia-rourke", "alliance-officer-7", "alliance-officer-8" };
        private static readonly string[] AllianceNames = { "Darius Kane", "Marcus Rhen", "Jarek Tal", "Elara Voss", "Lyra Sen", "Talia Rourke", "Allianz-Offizier 7", "Allianz-Offizier 8" };
        private static readonly string[] EnemyIds = { CassianVeyr, KaelDraven, VarekThorne, NyxVar, SeleneKrynn, MaraVex, "dominion-officer-7", "dominion-officer-8" };
        private static readonly string[] EnemyNames = { "Cassian Veyr", "Kael Draven", "Varek Thorne", "Nyx Var", "Selene Krynn", "Mara Vex", "Dominion-Offizier 7", "Dominion-Offizier 8" };
    }
    /// <summary>
    /// Holds the settings placed on a special map tile: faction access, gate channel, production,
    /// healing, usage limits and mission objective data.
    /// </summary>
    [System.Serializable] public sealed class SpecialTileSettings { public SpecialFactionAccess Access; public int GateChannel = 1, ProductionInterval = 3, HealingPerRound = 1; public UnitType FactoryUnit; public int UsageLimit, ObjectiveTurns = 1;
        public SupplyTriggerMode SupplyTrigger;
        public MissionObjectiveLogic ObjectiveLogic;
        public bool IsMissionObjective;
        public MissionObjectiveType ObjectiveType; public int ObjectiveIndex = 1, ObjectiveDeadlineRound; public bool ObjectiveRequired = true; public string ObjectiveNameGerman = string.Empty, ObjectiveNameEnglish = string.Empty;
        public bool IsLyraGate; public string GateConnectionId = string.Empty;
        /// <summary>
        /// Copies each field one by one. Any new field must be added here too, or clones will
        /// silently reset it to its default.
        /// </summary>
        public SpecialTileSettings Clone() { return new SpecialTileSettings { Access = Access, GateChannel = GateChannel, ProductionInterval = ProductionInterval, FactoryUnit = FactoryUnit, UsageLimit = UsageLimit, HealingPerRound = HealingPerRound, SupplyTrigger = SupplyTrigger, ObjectiveLogic = ObjectiveLogic, ObjectiveTurns = ObjectiveTurns, IsMissionObjective = IsMissionObjective, ObjectiveType = ObjectiveType, ObjectiveIndex = ObjectiveIndex, ObjectiveDeadlineRound = ObjectiveDeadlineRound, ObjectiveRequired = ObjectiveRequired, ObjectiveNameGerman = ObjectiveNameGerman, ObjectiveNameEnglish = ObjectiveNameEnglish, IsLyraGate = IsLyraGate, GateConnectionId = GateConnectionId }; } }
    /// <summary>
    /// Hp is a float and starts at the base table value for the unit type. ApplyOfficer replaces it
    /// with the officer's Stats Hp.
    /// </summary>
    [System.Serializable] public sealed class UnitState { public int UnitId; public Player Owner; public UnitType Type; public float Hp; public OfficerUnitSettings Officer; [NonSerialized] public bool OfficerRetreated;
        /// <summary>
        /// These round numbers are compared against the current round elsewhere. Zero, the default
        /// after construction, means no pending state.
        /// </summary>
        [NonSerialized] public int TaliaHiddenUntilRound, TaliaHideReadyRound, TaliaDroneReadyRound, DroneDefenceDebuffUntilRound;
        [NonSerialized] public bool TaliaHiddenAttackAvailable;
        /// <summary>
        /// Each list holds one expiry round per active buff or debuff, so stacked effects keep
        /// separate end rounds.
        /// </summary>
        [NonSerialized] public List<int> TacticalAttackBuffExpiries = new List<int>(), TacticalDefenceBuffExpiries = new List<int>(), TacticalAttackDebuffExpiries = new List<int>(), TacticalDefenceDebuffExpiries = new List<int>(), TacticalMoveDebuffExpiries = new List<int>();
        [NonSerialized] public int CassianConversionReadyRound, KaelBlitzkriegReadyRound, JarekBreachingOrderReadyRound;
        [NonSerialized] public bool JarekBreachingOrder, VarekArtilleryCalled, NyxFreezeUsed, NyxGhostsCast;
        [NonSerialized] public int NyxFrozenUntilRound;
        [NonSerialized] public bool IsNyxGhost;
        [NonSerialized] public int SeleneAttackBuffUntilRound, UnitAbilityReadyRound;
        [NonSerialized] public bool SoldierFortified;
        /// <summary>
        /// Cargo is the first loaded unit, and additionalCargo holds the rest in load order. Cargo
        /// stays filled whenever any cargo exists, because loading fills it first and unloading
        /// promotes the next unit into it.
        /// </summary>
        [NonSerialized] public UnitState Cargo; [NonSerialized] private List<UnitState> additionalCargo = new List<UnitState>();
        public bool IsOfficer => Officer != null && !string.IsNullOrWhiteSpace(Officer.OfficerId);
        public bool IsSeleneFighter => IsOfficer && Officer.OfficerId == OfficerCatalog.SeleneKrynn;
        /// <summary>
        /// Aircraft other than Selene Krynn's fighter carry one unit. An officer's own
        /// CargoCapacity wins when it is larger, and negative values count as 0. So a Darius Kane
        /// unit gets 4, and Selene's fighter gets 0.
        /// </summary>
        public int CargoCapacity => Mathf.Max(Type == UnitType.Aircraft && !IsSeleneFighter ? 1 : 0, IsOfficer ? Mathf.Max(0, Officer.CargoCapacity) : 0);
        public int CargoCount => (Cargo == null ? 0 : 1) + (additionalCargo?.Count ?? 0);
        public bool HasCargo => CargoCount > 0;
        public bool HasCargoSpace => CargoCount < CargoCapacity;
        public bool IsElaraTransport => IsOfficer && Officer.OfficerId == OfficerCatalog.ElaraVoss;
        /// <summary>
        /// Any unit with cargo space except Elara Voss counts as an aircraft transport, including
        /// Darius Kane's officer unit.
        /// </summary>
        public bool IsAircraftTransport => CargoCapacity > 0 && !IsElaraTransport;
        public bool IsTransport => CargoCapacity > 0;
        public UnitState(Player owner, UnitType type) { Owner = owner; Type = type; Hp = UnitRules.For(type).Hp; }
        /// <summary>
        /// Clones the settings so that later edits to the catalog template never change this unit.
        /// A null or blank officer id clears Officer and leaves Hp unchanged.
        /// </summary>
        public void ApplyOfficer(OfficerUnitSettings settings) { Officer = settings != null && !string.IsNullOrWhiteSpace(settings.OfficerId) ? settings.Clone() : null; if (IsOfficer) Hp = Officer.Stats.Hp; }
        /// <summary>
        /// Refuses null units and full transports. The null-coalescing assignment covers an
        /// additionalCargo that was never created.
        /// </summary>
        public bool TryLoadCargo(UnitState unit) { if (unit == null || !HasCargoSpace) return false; if (Cargo == null) Cargo = unit; else (additionalCargo ??= new List<UnitState>()).Add(unit); return true; }
        /// <summary>
        /// Unloads first in, first out: it returns the unit in Cargo and shifts the oldest extra
        /// unit up into Cargo. On an empty transport it returns null.
        /// </summary>
        public UnitState UnloadNextCargo() { UnitState Unit = Cargo; if (Unit == null) return null; if (additionalCargo != null && additionalCargo.Count > 0) { Cargo = additionalCargo[0]; additionalCargo.RemoveAt(0); } else Cargo = null; return Unit; }
        public void ClearCargo() { Cargo = null; additionalCargo?.Clear(); }
        /// <summary>
        /// Removing the unit held in Cargo goes through UnloadNextCargo, so the next unit moves up
        /// and the Cargo-first rule still holds. Matching is by reference, not by value.
        /// </summary>
        public bool TryRemoveCargo(UnitState unit) { if (unit == null) return false; if (ReferenceEquals(Cargo, unit)) { UnloadNextCargo(); return true; } if (additionalCargo == null) return false; int Index = additionalCargo.FindIndex(candidate => ReferenceEquals(candidate, unit)); if (Index < 0) return false; additionalCargo.RemoveAt(Index); return true; }
        /// <summary>
        /// Yields in load order, Cargo first, and skips null entries in the extra list.
        /// </summary>
        public IEnumerable<UnitState> EnumerateCargo() { if (Cargo != null) yield return Cargo; if (additionalCargo == null) yield break; for (int Index = 0; Index < additionalCargo.Count; Index++) if (additionalCargo[Index] != null) yield return additionalCargo[Index]; }
    }
    public readonly struct UnitStats { public readonly string Name; public readonly int Attack, Defence, Move, Hp; public UnitStats(string name, int attack, int defence, int move, int hp) { Name = name; Attack = attack; Defence = defence; Move = move; Hp = hp; } }
    /// <summary>
    /// Type codes not listed in the switch fall back to the HQ stats 1/5/0/8 and code "HQ".
    /// For(UnitState) returns an officer's derived Stats when one is assigned. A null unit gets the
    /// stats of default(UnitType).
    /// </summary>
    public static class UnitRules { public static UnitStats For(UnitType type) => type switch { UnitType.Mech => new UnitStats("Mech", 3, 3, 2, 5), UnitType.Tank => new UnitStats("Tank", 4, 4, 1, 6), UnitType.Scout => new UnitStats("Scout", 2, 1, 3, 2), UnitType.Artillery => new UnitStats("Artillery", 5, 1, 1, 4), UnitType.Aircraft => new UnitStats("Aircraft", 3, 1, 5, 3), UnitType.Soldier => new UnitStats("Soldier", 2, 2, 2, 3), _ => new UnitStats("HQ", 1, 5, 0, 8) }; public static UnitStats For(UnitState unit) => unit?.IsOfficer == true ? unit.Officer.Stats : For(unit != null ? unit.Type : default(UnitType)); public static string Code(UnitType type) => type switch { UnitType.Mech => "M", UnitType.Tank => "T", UnitType.Scout => "S", UnitType.Artillery => "A", UnitType.Aircraft => "F", UnitType.Soldier => "I", _ => "HQ" }; }
    /// <summary>
    /// Multiplication binds tighter than XOR, so (1,2) hashes to 397 ^ 2 = 399. Equal positions
    /// always give equal hashes.
    /// </summary>
    public readonly struct GridPos : IEquatable<GridPos> { public readonly int Row, Col; public GridPos(int row, int col) { Row = row; Col = col; } public bool Equals(GridPos other) => Row == other.Row && Col == other.Col; public override bool Equals(object obj) => obj is GridPos other && Equals(other); public override int GetHashCode() => Row * 397 ^ Col; }
    public readonly struct MoveChoice { public readonly GridPos From, To; public readonly float Score; public MoveChoice(GridPos from, GridPos to, float score) { From = from; To = to; Score = score; } }
    /// <summary>
    /// Attacker is taken from the officer's owner, so the constructor needs a non-null officer.
    /// </summary>
    public readonly struct AirStrikeResolution { public readonly UnitState Officer, Target; public readonly Player Attacker; public readonly GridPos TargetPosition; public readonly int Damage; public readonly bool TargetDefeated, TargetRetreated, TargetWasNyxGhost, TargetEvaded;
        public AirStrikeResolution(UnitState officer, UnitState target, GridPos targetPosition, int damage, bool targetDefeated, bool targetRetreated, bool targetWasNyxGhost = false, bool targetEvaded = false) { Officer = officer; Attacker = officer.Owner; Target = target; TargetPosition = targetPosition; Damage = damage; TargetDefeated = targetDefeated; TargetRetreated = targetRetreated; TargetWasNyxGhost = targetWasNyxGhost; TargetEvaded = targetEvaded; } } }
