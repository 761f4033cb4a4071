/*
 * Describes maps and missions as serializable data and persists them. CustomMapDefinition captures
 * an ArchBattleModel board as a sparse list of non-empty cells and can rebuild a model from that
 * list. MissionDefinition wraps such a map with texts, character references, rescues, waves,
 * events and messages. Snapshot methods deep-copy through JsonUtility and replace null lists.
 * BuiltInMissionStorage reads a bundled resource, MissionTransfer exports and checks JSON strings,
 * and MissionLibraryStorage and CustomMapStorage keep user data in PlayerPrefs. A stored system
 * override is returned only while its recorded revision equals the built-in revision.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    /// <summary>
    /// One board position. The unit fields matter only when HasUnit is true. Without a unit,
    /// Capture fills them with Player.P1, UnitType.Soldier and a null Officer.
    /// </summary>
    [System.Serializable]
    public sealed class CustomMapCell
    {
        public int Row;
        public int Column;
        public TerrainType Terrain;
        public string TerrainTile;
        public int TerrainRotation;
        public BoostType Boost;
        public SpecialTileType Special;
        public SpecialTileSettings SpecialSettings;
        public bool HasUnit;
        public Player UnitOwner;
        public UnitType UnitType;
        public OfficerUnitSettings Officer;
    }

    [System.Serializable]
    public sealed class CustomMapDefinition
    {
        /// <summary>
        /// Loaders reject a stored map whose Version is above this value.
        /// </summary>
        public const int CurrentVersion = 9;
        public const int MinimumSize = 4;
        public const int MaximumSize = 24;

        public int Version = CurrentVersion;
        public string Name = "Custom Map";
        public int Rows = 8;
        public int Columns = 7;
        public List<CustomMapCell> Cells = new List<CustomMapCell>();

        /// <summary>
        /// Stores only cells that hold a unit, terrain, a terrain tile, a boost or a special tile,
        /// so an empty 8x7 board yields zero cells. Special settings and officer data are taken
        /// through Clone rather than by reference.
        /// </summary>
        public static CustomMapDefinition Capture(ArchBattleModel model, string mapName)
        {
            CustomMapDefinition map = new CustomMapDefinition();
            map.Name = string.IsNullOrWhiteSpace(mapName) ? "Custom Map" : mapName.Trim(); map.Rows = model.Rows; map.Columns = model.Columns;
            for (int row = 0; row < model.Rows; row++) for (int column = 0; column < model.Columns; column++)
            {
                UnitState unit = model.Board[row, column]; TerrainType terrain = model.Terrain[row, column]; string tile = model.TerrainTiles[row, column]; BoostType boost = model.Boosts[row, column]; SpecialTileType special = model.Specials[row, column];
                if (unit != null || terrain != TerrainType.None || !string.IsNullOrEmpty(tile) || boost != BoostType.None || special != SpecialTileType.None)
                    map.Cells.Add(new CustomMapCell { Row = row, Column = column, Terrain = terrain, TerrainTile = tile, TerrainRotation = model.TerrainTileRotations[row, column], Boost = boost, Special = special, SpecialSettings = special == SpecialTileType.None ? null : model.GetSpecialSettings(row, column).Clone(), HasUnit = unit != null, UnitOwner = unit != null ? unit.Owner : Player.P1, UnitType = unit != null ? unit.Type : UnitType.Soldier, Officer = unit != null && unit.IsOfficer ? unit.Officer.Clone() : null });
            }
            return map;
        }

        /// <summary>
        /// A deep copy made through JSON. A null source gives a default empty 8-row, 7-column map.
        /// </summary>
        public static CustomMapDefinition CaptureSnapshot(CustomMapDefinition source)
        {
            return source == null ? new CustomMapDefinition() : JsonUtility.FromJson<CustomMapDefinition>(JsonUtility.ToJson(source));
        }

        /// <summary>
        /// Clamps and writes back this definition's own Rows and Columns before building the model.
        /// For example, Rows 30 becomes 24, and a minimumSize of 0 is raised to 1.
        /// </summary>
        public void ApplyTo(ArchBattleModel model, int minimumSize = MinimumSize)
        {
            minimumSize = Mathf.Clamp(minimumSize, 1, MaximumSize);
            Rows = Mathf.Clamp(Rows, minimumSize, MaximumSize);
            Columns = Mathf.Clamp(Columns, minimumSize, MaximumSize);
            // The model is sized before any cell is written, so the cell checks below use the
            // clamped size.
            model.NewCustomMap(Rows, Columns);
            if (Cells == null) return;
            foreach (CustomMapCell cell in Cells)
            {
                // Null cells and cells outside the clamped board are skipped silently. For
                // example, a cell at row 25 is dropped when the map is clamped to 24 rows.
                if (cell == null || cell.Row < 0 || cell.Column < 0 || cell.Row >= Rows || cell.Column >= Columns) continue;
                // Rotation is folded into the range 0 to 3, so -1 gives ((-1 % 4) + 4) % 4 = 3 and
                // 5 gives 1. Special settings are written only for special tiles, and missing
                // settings become a new default instance.
                model.Terrain[cell.Row, cell.Column] = cell.Terrain; model.TerrainTiles[cell.Row, cell.Column] = cell.TerrainTile; model.TerrainTileRotations[cell.Row, cell.Column] = ((cell.TerrainRotation % 4) + 4) % 4; model.Boosts[cell.Row, cell.Column] = cell.Boost; model.Specials[cell.Row, cell.Column] = cell.Special; if (cell.Special != SpecialTileType.None) model.SpecialSettings[cell.Row, cell.Column] = (cell.SpecialSettings ?? new SpecialTileSettings()).Clone();
                // A unit recorded on water is not placed.
                if (cell.HasUnit && cell.Terrain != TerrainType.Water) { UnitState unit = model.CreateUnit(cell.UnitOwner, cell.UnitType); unit.ApplyOfficer(cell.Officer); model.Board[cell.Row, cell.Column] = unit; }
            }
        }

        /// <summary>
        /// Checks the stored size without clamping it, unlike ApplyTo. Only cells with a unit are
        /// counted, and any owner other than Player.P1 counts as the second player.
        /// </summary>
        public bool ValidateForPlay(out string message, int minimumSize = MinimumSize)
        {
            minimumSize = Mathf.Clamp(minimumSize, 1, MaximumSize);
            if (Rows < minimumSize || Rows > MaximumSize || Columns < minimumSize || Columns > MaximumSize) { message = string.Format("Map size must be between {0} and {1}.", minimumSize, MaximumSize); return false; }
            int hq1 = 0, hq2 = 0, units1 = 0, units2 = 0;
            if (Cells != null)
                foreach (CustomMapCell cell in Cells)
                {
                    if (cell == null || !cell.HasUnit) continue;
                    if (cell.Terrain == TerrainType.Water) { message = "Units cannot be placed on water."; return false; }
                    if (cell.UnitOwner == Player.P1) units1++; else units2++;
                    if (cell.UnitType == UnitType.HQ) { if (cell.UnitOwner == Player.P1) hq1++; else hq2++; }
                }
            if (hq1 != 1 || hq2 != 1) { message = "Each player needs exactly one HQ."; return false; }
            // The unit counts include the HQ, so each side needs at least 2. For example, P1 with
            // an HQ and a soldier and P2 with only an HQ fails here, because units2 is 1.
            if (units1 < 2 || units2 < 2) { message = "Each player needs an HQ and at least one additional unit."; return false; }
            message = string.Empty;
            return true;
        }
    }

    [System.Serializable]
    public sealed class MissionCharacterReference
    {
        public bool IsEnemy;
        public int CatalogIndex;
        /// <summary>
        /// For example, an enemy with CatalogIndex 3 gives "{ENEMY:3}".
        /// </summary>
        public string Token { get { return IsEnemy ? "{ENEMY:" + CatalogIndex + "}" : "{ALLY:" + CatalogIndex + "}"; } }
    }
    [System.Serializable]
    public sealed class MissionRescueDefinition
    {
        public string ObjectiveId = string.Empty;
        public Player Side;
        public List<int> LockedCoordinates = new List<int>();
    }
    [System.Serializable]
    public sealed class MissionEvacuationGroupDefinition
    {
        public string Id = string.Empty;
        public List<string> ObjectiveIds = new List<string>();
        public int RequiredCount = 1;
    }
    [System.Serializable]
    public sealed class MissionSpawnWaveDefinition
    {
        public string Id = string.Empty;
        public MissionTriggerType Trigger = MissionTriggerType.RoundReached;
        public int Round = 1;
        public string ObjectiveId = string.Empty;
        public string EventId = string.Empty;
        public UnitType UnitType = UnitType.Soldier;
        public int Count = 1;
        public Player Side = Player.P2;
        public int SpawnRow;
        public int SpawnColumn;
        public int SpawnRadius = 4;
    }
    [System.Serializable]
    public sealed class MissionEventDefinition
    {
        public int Round;
        public string Id = string.Empty;
        public MissionTriggerType Trigger = MissionTriggerType.ObjectiveCompleted;
        public string ObjectiveId = string.Empty;
        public string EventId = string.Empty;
        public string StatusGerman = string.Empty;
        public string StatusEnglish = string.Empty;
    }
    [System.Serializable]
    public sealed class MissionMessageDefinition
    {
        public string Id = string.Empty;
        public MissionTriggerType Trigger;
        public int Round;
        public string ObjectiveId = string.Empty;
        public string EventId = string.Empty;
        public string WaveId = string.Empty;
        public string CharacterReference = string.Empty;
        public MissionSpeakerSide SpeakerSide;
        public string TextGerman = string.Empty;
        public string TextEnglish = string.Empty;
        public bool ShowOnce = true;
        public int Priority;
    }
    [System.Serializable]
    public sealed class MissionDefinition
    {
        /// <summary>
        /// Built-in and library loads drop missions whose Version is above this value.
        /// </summary>
        public const int CurrentVersion = 2;
        public const string StandardMapId = "system.standard-map";
        public const string ChapterOneMissionOneId = "system.chapter-1.mission-1";

        public int Version = CurrentVersion;
        public string Id = string.Empty;
        public int Chapter = 1;
        public int Mission = 1;
        public string Name = "New Mission";
        public string TitleGerman = string.Empty;
        public string TitleEnglish = string.Empty;
        public string BriefingGerman = string.Empty;
        public string BriefingEnglish = string.Empty;
        public string ObjectivesGerman = string.Empty;
        public string ObjectivesEnglish = string.Empty;
        public string StatusGerman = string.Empty;
        public string StatusEnglish = string.Empty;
        public string TriggerNotes = string.Empty;
        public string ChapterStoryGerman = string.Empty;
        public string ChapterStoryEnglish = string.Empty;
        public string StoryGerman = string.Empty;
        public string StoryEnglish = string.Empty;
        public List<MissionCharacterReference> Characters = new List<MissionCharacterReference>();
        public List<MissionRescueDefinition> Rescues = new List<MissionRescueDefinition>();
        public List<MissionEvacuationGroupDefinition> EvacuationGroups = new List<MissionEvacuationGroupDefinition>();
        public List<MissionSpawnWaveDefinition> SpawnWaves = new List<MissionSpawnWaveDefinition>();
        public List<MissionEventDefinition> Events = new List<MissionEventDefinition>();
        public List<MissionMessageDefinition> Messages = new List<MissionMessageDefinition>();
        public CustomMapDefinition Map = new CustomMapDefinition();

        /// <summary>
        /// The id is a new GUID written as 32 hex digits without hyphens. Chapter and mission are
        /// raised to at least 1, and the map is copied by CaptureSnapshot rather than shared.
        /// </summary>
        public static MissionDefinition Create(int chapter, int mission, string name, CustomMapDefinition map)
        {
            return new MissionDefinition
            {
                Id = System.Guid.NewGuid().ToString("N"), Chapter = Mathf.Max(1, chapter), Mission = Mathf.Max(1, mission),
                Name = string.IsNullOrWhiteSpace(name) ? "New Mission" : name.Trim(), Map = CustomMapDefinition.CaptureSnapshot(map)
            };
        }

        /// <summary>
        /// Deep copy used by every loader and saver. A null source gives a blank mission with a
        /// fresh id, a blank id is replaced, and null lists and a null map are replaced with empty
        /// ones. Objective normalization then runs on the copy only.
        /// </summary>
        public static MissionDefinition Snapshot(MissionDefinition source)
        {
            if (source == null) return new MissionDefinition { Id = System.Guid.NewGuid().ToString("N") };
            MissionDefinition copy = JsonUtility.FromJson<MissionDefinition>(JsonUtility.ToJson(source));
            if (string.IsNullOrWhiteSpace(copy.Id)) copy.Id = System.Guid.NewGuid().ToString("N");
            if (copy.Map == null) copy.Map = new CustomMapDefinition();
            if (copy.Characters == null) copy.Characters = new List<MissionCharacterReference>();
            if (copy.Rescues == null) copy.Rescues = new List<MissionRescueDefinition>();
            if (copy.EvacuationGroups == null) copy.EvacuationGroups = new List<MissionEvacuationGroupDefinition>();
            if (copy.SpawnWaves == null) copy.SpawnWaves = new List<MissionSpawnWaveDefinition>();
            if (copy.Events == null) copy.Events = new List<MissionEventDefinition>();
            if (copy.Messages == null) copy.Messages = new List<MissionMessageDefinition>();
            NormalizeMissionObjectives(copy.Map);
            return copy;
        }

        /// <summary>
        /// Turns VictoryGoal cells that are not yet flagged as mission objectives into required
        /// objectives. Cells already flagged keep their settings and take no number from the
        /// counters.
        /// </summary>
        static void NormalizeMissionObjectives(CustomMapDefinition map)
        {
            if (map == null || map.Cells == null) return;
            int goal = 0, hold = 0;
            foreach (CustomMapCell cell in map.Cells)
            {
                if (cell == null || cell.Special != SpecialTileType.VictoryGoal) continue;
                if (cell.SpecialSettings == null) cell.SpecialSettings = new SpecialTileSettings();
                if (cell.SpecialSettings.IsMissionObjective) continue;
                cell.SpecialSettings.IsMissionObjective = true;
                // Hold and Defend logic become Hold objectives, and every other logic becomes a
                // Goal.
                cell.SpecialSettings.ObjectiveType = cell.SpecialSettings.ObjectiveLogic == MissionObjectiveLogic.Hold || cell.SpecialSettings.ObjectiveLogic == MissionObjectiveLogic.Defend ? MissionObjectiveType.Hold : MissionObjectiveType.Goal;
                // Goal and hold objectives are numbered separately, e.g. two goals and one hold
                // goal get goal 1, 2 and hold 1.
                cell.SpecialSettings.ObjectiveIndex = cell.SpecialSettings.ObjectiveType != MissionObjectiveType.Hold ? ++goal : ++hold;
                cell.SpecialSettings.ObjectiveRequired = true;
            }
        }

        /// <summary>
        /// Chapter 0, which the standard-map migration sets, shows only the name. Chapter 2 with
        /// Mission 0 shows "Chapter 2 · Mission 1 · " followed by the name.
        /// </summary>
        public string DisplayName { get { return Chapter > 0 ? "Chapter " + Chapter + " · Mission " + Mathf.Max(1, Mission) + " · " + Name : Name; } }
        public bool IsSystemDefinition { get { return Id == StandardMapId || Id == ChapterOneMissionOneId; } }
    }

    [System.Serializable]
    public sealed class MissionLibraryData
    {
        public int Version = 1;
        public int Revision = 1;
        public List<MissionDefinition> Missions = new List<MissionDefinition>();
    }

    [System.Serializable]
    public sealed class MissionTransferData
    {
        /// <summary>
        /// TryImport accepts only this exact format string together with Version 1.
        /// </summary>
        public string Format = "ARCHBATTLE_MAP";
        public int Version = 1;
        public MissionDefinition Mission;
    }

    public static class BuiltInMissionStorage
    {
        const string ResourcePath = "Data/BuiltInMissions";
        const string AssetPath = "Assets/Resources/Data/BuiltInMissions.json";

        /// <summary>
        /// Reloads the resource on each call. A missing resource or a Revision below 1 gives 1.
        /// </summary>
        public static int CurrentRevision { get { return Mathf.Max(1, LoadData().Revision); } }

        /// <summary>
        /// Skips null entries and missions newer than CurrentVersion. It returns snapshots, so
        /// callers may change them freely.
        /// </summary>
        public static List<MissionDefinition> LoadAll()
        {
            List<MissionDefinition> copies = new List<MissionDefinition>();
            foreach (MissionDefinition item in LoadData().Missions)
                if (item != null && item.Version <= MissionDefinition.CurrentVersion)
                    copies.Add(MissionDefinition.Snapshot(item));
            return copies;
        }

        public static bool TryLoad(string id, out MissionDefinition definition)
        {
            definition = LoadData().Missions.Find(item => item != null && item.Id == id);
            if (definition != null) definition = MissionDefinition.Snapshot(definition);
            return definition != null;
        }

        public static int SaveForBuild(MissionDefinition definition)
        {
            return CurrentRevision;
        }

        public static int ReplaceForBuild(List<MissionDefinition> definitions)
        {
            return CurrentRevision;
        }

        public static void DeleteForBuild(string id)
        {
        }

        /// <summary>
        /// Loads from a Resources folder, so the path has no extension. A missing asset or JSON
        /// that JsonUtility rejects gives empty data, and a null list is replaced.
        /// </summary>
        static MissionLibraryData LoadData()
        {
            TextAsset text = Resources.Load<TextAsset>(ResourcePath);
            if (text == null) return new MissionLibraryData();
            try { MissionLibraryData data = JsonUtility.FromJson<MissionLibraryData>(text.text) ?? new MissionLibraryData(); if (data.Missions == null) data.Missions = new List<MissionDefinition>(); return data; }
            catch (System.ArgumentException) { return new MissionLibraryData(); }
        }
    }

    public static class MissionTransfer
    {
        /// <summary>
        /// Wraps a snapshot in the transfer envelope with the default Format and Version, then
        /// writes compact JSON.
        /// </summary>
        public static string Export(MissionDefinition definition)
        {
            MissionTransferData data = new MissionTransferData { Mission = MissionDefinition.Snapshot(definition) };
            return JsonUtility.ToJson(data);
        }

        /// <summary>
        /// Rejects blank input and text over 2,000,000 characters before parsing. Unlike ApplyTo,
        /// out-of-range sizes are rejected here rather than clamped.
        /// </summary>
        public static bool TryImport(string json, out MissionDefinition definition, out string message)
        {
            definition = null;
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(json) || json.Length > 2000000) { message = "No valid map data found."; return false; }
            try
            {
                MissionTransferData data = JsonUtility.FromJson<MissionTransferData>(json.Trim());
                if (data == null || data.Format != "ARCHBATTLE_MAP" || data.Version != 1 || data.Mission == null || data.Mission.Map == null) { message = "Unsupported map format."; return false; }
                CustomMapDefinition map = data.Mission.Map;
                // The cell count may not exceed the board area. For example, an 8x7 map allows at
                // most 56 cells.
                if (map.Version > CustomMapDefinition.CurrentVersion || map.Rows < CustomMapDefinition.MinimumSize || map.Rows > CustomMapDefinition.MaximumSize || map.Columns < CustomMapDefinition.MinimumSize || map.Columns > CustomMapDefinition.MaximumSize || map.Cells == null || map.Cells.Count > map.Rows * map.Columns) { message = "Map data is invalid or from a newer version."; return false; }
                // A single null or out-of-range cell rejects the whole import.
                foreach (CustomMapCell cell in map.Cells) if (cell == null || cell.Row < 0 || cell.Column < 0 || cell.Row >= map.Rows || cell.Column >= map.Columns) { message = "Map contains invalid cells."; return false; }
                // Returns a snapshot, so VictoryGoal objectives are normalized on import.
                definition = MissionDefinition.Snapshot(data.Mission);
                return true;
            }
            catch (System.ArgumentException) { message = "Map data could not be read."; return false; }
        }
    }

    public static class MissionLibraryStorage
    {
        /// <summary>
        /// The whole library is one JSON string under this key, so every save rewrites all
        /// missions.
        /// </summary>
        const string LibraryKey = "ArchBattle.MissionLibrary.v1";
        /// <summary>
        /// The mission id is appended to this prefix. The stored value is the built-in revision
        /// that was current when the override was saved.
        /// </summary>
        const string OverrideRevisionPrefix = "ArchBattle.SystemMapRevision.";

        /// <summary>
        /// Drops null entries and newer versions, may migrate the legacy standard map, and sorts.
        /// Each call parses a fresh list.
        /// </summary>
        public static List<MissionDefinition> LoadAll()
        {
            string json = PlayerPrefs.GetString(LibraryKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json)) return new List<MissionDefinition>();
            try
            {
                MissionLibraryData data = JsonUtility.FromJson<MissionLibraryData>(json);
                if (data == null || data.Missions == null) return new List<MissionDefinition>();
                data.Missions.RemoveAll(item => item == null || item.Version > MissionDefinition.CurrentVersion);
                MigrateLegacyStandardMap(data);
                data.Missions.Sort(Compare);
                return data.Missions;
            }
            catch (System.ArgumentException) { return new List<MissionDefinition>(); }
        }

        /// <summary>
        /// Gives the caller's own definition a new id when it is blank. It then replaces the entry
        /// with the same id or appends one, stores a snapshot, and rewrites the sorted library.
        /// </summary>
        public static void Save(MissionDefinition definition)
        {
            if (definition == null) return;
            if (string.IsNullOrWhiteSpace(definition.Id)) definition.Id = System.Guid.NewGuid().ToString("N");
            List<MissionDefinition> missions = LoadAll();
            int index = missions.FindIndex(item => item.Id == definition.Id);
            MissionDefinition copy = MissionDefinition.Snapshot(definition);
            if (index >= 0) missions[index] = copy; else missions.Add(copy);
            missions.Sort(Compare);
            PlayerPrefs.SetString(LibraryKey, JsonUtility.ToJson(new MissionLibraryData { Missions = missions }));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Records the built-in revision so that TryLoadSystemOverride ignores this copy once the
        /// bundled revision changes.
        /// </summary>
        public static void SaveSystemOverride(MissionDefinition definition, int builtInRevision)
        {
            Save(definition);
            PlayerPrefs.SetInt(OverrideRevisionPrefix + definition.Id, builtInRevision);
            PlayerPrefs.Save();
        }

        public static bool TryLoad(string id, out MissionDefinition definition)
        {
            definition = LoadAll().Find(item => item.Id == id);
            return definition != null;
        }

        public static bool TryLoadSystemOverride(string id, out MissionDefinition definition)
        {
            // A missing key reads as 0, and CurrentRevision is at least 1, so a mission saved
            // without a recorded revision never counts as an override.
            if (PlayerPrefs.GetInt(OverrideRevisionPrefix + id, 0) != BuiltInMissionStorage.CurrentRevision)
            {
                definition = null;
                return false;
            }
            return TryLoad(id, out definition);
        }

        /// <summary>
        /// Writes nothing when no mission has the id. On removal it also deletes the override
        /// revision key.
        /// </summary>
        public static void Delete(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            List<MissionDefinition> missions = LoadAll();
            if (missions.RemoveAll(item => item.Id == id) == 0) return;
            PlayerPrefs.SetString(LibraryKey, JsonUtility.ToJson(new MissionLibraryData { Missions = missions }));
            PlayerPrefs.DeleteKey(OverrideRevisionPrefix + id);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Orders by chapter, then mission, then name ignoring case. The migrated standard map has
        /// chapter 0, so it sorts before missions from Create, which start at chapter 1.
        /// </summary>
        static int Compare(MissionDefinition left, MissionDefinition right)
        {
            int chapter = left.Chapter.CompareTo(right.Chapter);
            if (chapter != 0) return chapter;
            int mission = left.Mission.CompareTo(right.Mission);
            return mission != 0 ? mission : string.Compare(left.Name, right.Name, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs only when no mission has the standard map id yet. It takes the first chapter 1,
        /// mission 1 entry named "Standard Map" or "Standardkarte" whose titles and stories are
        /// blank, gives it the system id with chapter and mission 0, and saves. The saved list is
        /// the one LoadAll has already filtered.
        /// </summary>
        static void MigrateLegacyStandardMap(MissionLibraryData data)
        {
            if (data.Missions.Exists(item => item.Id == MissionDefinition.StandardMapId)) return;
            MissionDefinition legacy = data.Missions.Find(item => item.Chapter == 1 && item.Mission == 1 && (string.Equals(item.Name, "Standard Map", System.StringComparison.OrdinalIgnoreCase) || string.Equals(item.Name, "Standardkarte", System.StringComparison.OrdinalIgnoreCase)) && string.IsNullOrWhiteSpace(item.TitleGerman) && string.IsNullOrWhiteSpace(item.TitleEnglish) && string.IsNullOrWhiteSpace(item.StoryGerman) && string.IsNullOrWhiteSpace(item.StoryEnglish));
            if (legacy == null) return;
            legacy.Id = MissionDefinition.StandardMapId;
            legacy.Chapter = 0;
            legacy.Mission = 0;
            PlayerPrefs.SetString(LibraryKey, JsonUtility.ToJson(data));
            PlayerPrefs.Save();
        }
    }

    public static class CustomMapStorage
    {
        /// <summary>
        /// Slots are numbered 0 to 4, and other numbers are clamped, so 7 uses slot 4 and -1 uses
        /// slot 0.
        /// </summary>
        public const int SlotCount = 5;
        const string KeyPrefix = "ArchBattle.CustomMap.";
        const string StandardOverrideKey = "ArchBattle.StandardMap.Override.v1";

        public static void SaveStandardOverride(CustomMapDefinition definition)
        {
            if (definition == null) return;
            // Stores a snapshot, not the caller's instance. A null definition is ignored.
            PlayerPrefs.SetString(StandardOverrideKey, JsonUtility.ToJson(CustomMapDefinition.CaptureSnapshot(definition)));
            PlayerPrefs.Save();
        }

        public static bool TryLoadStandardOverride(out CustomMapDefinition definition)
        {
            string json = PlayerPrefs.GetString(StandardOverrideKey, string.Empty);
            try { definition = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<CustomMapDefinition>(json); }
            catch (System.ArgumentException) { definition = null; }
            // A newer-version map returns false but still leaves the parsed definition in the out
            // parameter.
            return definition != null && definition.Version <= CustomMapDefinition.CurrentVersion;
        }

        public static void DeleteStandardOverride()
        {
            PlayerPrefs.DeleteKey(StandardOverrideKey);
            PlayerPrefs.Save();
        }

        public static void Save(int slot, CustomMapDefinition definition)
        {
            slot = Mathf.Clamp(slot, 0, SlotCount - 1);
            // Stores the definition as given, without a snapshot or size checks.
            PlayerPrefs.SetString(KeyPrefix + slot, JsonUtility.ToJson(definition));
            PlayerPrefs.Save();
        }

        public static bool TryLoad(int slot, out CustomMapDefinition definition)
        {
            slot = Mathf.Clamp(slot, 0, SlotCount - 1);
            string json = PlayerPrefs.GetString(KeyPrefix + slot, string.Empty);
            try { definition = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<CustomMapDefinition>(json); }
            catch (System.ArgumentException) { definition = null; }
            return definition != null && definition.Version <= CustomMapDefinition.CurrentVersion;
        }

        public static string SlotName(int slot)
        {
            CustomMapDefinition definition;
            // Shows "EMPTY" when the slot cannot be loaded or its name is blank.
            return TryLoad(slot, out definition) && !string.IsNullOrWhiteSpace(definition.Name) ? definition.Name : "EMPTY";
        }
    }
}
