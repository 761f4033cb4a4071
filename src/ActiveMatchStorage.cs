/*
 * Saves one in-progress match per player as a JSON file under Unity's persistent data folder and
 * reads it back. The snapshot classes form a plain serializable tree: ActiveMatchData holds the
 * board model, which holds cells and officer deployments, each of which may hold a unit, and a
 * unit can hold further units as cargo. Save writes a temporary file first and then moves or
 * replaces it into the final path. TryLoad accepts a file only when its version, player id and
 * model all check out, and Clear deletes both the final and the temporary file. All three storage
 * methods catch exceptions, log a warning and report failure instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ArchBattle
{
    /// <summary>
    /// Serializable state of one unit on the board or in cargo, written and read by JsonUtility
    /// through ActiveMatchData.
    /// </summary>
    [Serializable]
    public sealed class UnitStateSnapshot
    {
        public int UnitId;
        public Player Owner;
        public UnitType Type;
        public float Hp;
        public OfficerUnitSettings Officer;
        public bool OfficerRetreated;
        public int TaliaHiddenUntilRound;
        public int TaliaHideReadyRound;
        public bool TaliaHiddenAttackAvailable;
        public int TaliaDroneReadyRound;
        public int DroneDefenceDebuffUntilRound;
        public int CassianConversionReadyRound;
        public int KaelBlitzkriegReadyRound;
        public int JarekBreachingOrderReadyRound;
        public bool JarekBreachingOrder;
        public bool VarekArtilleryCalled;
        public bool NyxFreezeUsed;
        public bool NyxGhostsCast;
        public int NyxFrozenUntilRound;
        public bool IsNyxGhost;
        public int SeleneAttackBuffUntilRound;
        public int UnitAbilityReadyRound;
        public bool SoldierFortified;
        /// <summary>
        /// Each of these lists holds plain integers, one entry per stacked effect. They start as
        /// empty lists rather than null, so code that adds to them needs no null check.
        /// </summary>
        public System.Collections.Generic.List<int> TacticalAttackBuffExpiries = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> TacticalDefenceBuffExpiries = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> TacticalAttackDebuffExpiries = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> TacticalDefenceDebuffExpiries = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> TacticalMoveDebuffExpiries = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Cargo nests more snapshots of this same type. SerializeReference lets Unity's serializer
        /// handle this self-referencing list as managed references instead of inlining it as a
        /// plain nested type.
        /// </summary>
        [SerializeReference] public System.Collections.Generic.List<UnitStateSnapshot> Cargo = new System.Collections.Generic.List<UnitStateSnapshot>();
    }

    /// <summary>
    /// One board cell addressed by Row and Column, holding terrain, boost, special-tile, factory,
    /// objective and tactical-drop state, plus the unit standing on it.
    /// </summary>
    [Serializable]
    public sealed class ModelCellSnapshot
    {
        public int Row;
        public int Column;
        public TerrainType Terrain;
        public string TerrainTile;
        public int TerrainRotation;
        public BoostType Boost;
        public SpecialTileType Special;
        public SpecialTileSettings SpecialSettings;
        public int SpecialUses;
        public bool FactoryHasOrder;
        public UnitType FactoryOrderUnit;
        public Player FactoryOrderOwner;
        public int FactoryTurnsRemaining;
        public int ObjectiveProgressP1;
        public int ObjectiveProgressP2;
        public bool ObjectiveCompletedP1;
        public bool ObjectiveCompletedP2;
        public TacticalDropType TacticalDrop;
        public int TacticalDropSpawnRound;
        public UnitStateSnapshot Unit;
    }

    [Serializable]
    public sealed class OfficerDeploymentSnapshot
    {
        public string OfficerId;
        public int EntryRow;
        public int EntryColumn;
        public bool Deployed;
        public int AirStrikesUsed;
        public int LastAirStrikeRound;
        public int EntryCount;
        public int NextEntryRound;
        public UnitStateSnapshot Unit;
    }

    /// <summary>
    /// The whole board state; Rows and Columns give the grid size, and Cells and OfficerDeployments
    /// carry the per-cell and per-officer detail.
    /// </summary>
    [Serializable]
    public sealed class ArchBattleModelSnapshot
    {
        public int Rows;
        public int Columns;
        public Player Turn;
        public int Round;
        public int NextUnitId;
        public long NextActionSequence;
        public bool UnitAbilityUsedThisTurn;
        public int UnitAbilityActorId;
        public bool GameOver;
        public string Result;
        public bool UsesPathMovement;
        public bool TacticalDropsEnabled;
        public bool HasPendingTacticalDrop;
        public int PendingTacticalDropRow;
        public int PendingTacticalDropColumn;
        public TacticalDropType PendingTacticalDropType;
        public bool HasAiObjective;
        public int AiObjectiveRow;
        public int AiObjectiveColumn;
        public System.Collections.Generic.List<ModelCellSnapshot> Cells = new System.Collections.Generic.List<ModelCellSnapshot>();
        public System.Collections.Generic.List<OfficerDeploymentSnapshot> OfficerDeployments = new System.Collections.Generic.List<OfficerDeploymentSnapshot>();
    }

    [Serializable]
    public sealed class ChapterOneMissionSnapshot
    {
        public bool Active;
        public bool RescueCompleted;
        public bool SupplySecured;
        public bool RefinerySecured;
        public bool ArtillerySecured;
        public bool ArcDiscovered;
        public int WithdrawalTurns;
        public int EvacuatedUnits;
        public bool Ended;
        public bool Success;
        public string StatusGerman;
        public string StatusEnglish;
        public string ResultGerman;
        public string ResultEnglish;
        public int NorthWallStreak;
        public int EnergyPlantStreak;
        public int BridgeStreak;
        public bool NorthWallComplete;
        public bool EnergyPlantComplete;
        public bool BridgeComplete;
        public System.Collections.Generic.List<int> SpawnedWaves = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> LockedRescueCoordinates = new System.Collections.Generic.List<int>();
    }

    /// <summary>
    /// Top-level record written to disk. TryLoad compares Version against CurrentVersion and
    /// PlayerId against the requested id before accepting it.
    /// </summary>
    [Serializable]
    public sealed class ActiveMatchData
    {
        /// <summary>
        /// Raising this constant makes TryLoad reject every file written earlier, because the
        /// Version read from such a file no longer matches. New instances take the current value
        /// through the field initializer.
        /// </summary>
        public const int CurrentVersion = 2;
        public int Version = CurrentVersion;
        public string PlayerId;
        public ArchBattleModelSnapshot Model;
        public ChapterOneMissionSnapshot ChapterOne;
        public GenericMissionRuntimeSnapshot GenericMission;
        public CustomMapDefinition ActiveCustomMap;
        public string ActiveStoryMissionId;
        public bool VersusComputer;
        public bool QuickMatchBotActive;
        public string QuickMatchBotOpponentName;
        public long QuickMatchBotRating;
        public string RankedFallbackMatchId;
        public bool ArenaOn;
        public int ArenaSpeed;
        public bool RandomMap;
        public int AiDifficulty;
        public int ShotsP1;
        public int ShotsP2;
        public int HitsP1;
        public int HitsP2;
        public int LossesP1;
        public int LossesP2;
        public bool AwaitingTaliaRetreat;
        public int TaliaRetreatRow;
        public int TaliaRetreatColumn;
        public string Status;
    }

    public static class ActiveMatchStorage
    {
        /// <summary>
        /// Turns the player id into uppercase hex of its UTF-8 bytes, so the file name only ever
        /// contains 0-9 and A-F, whatever characters the id has. Example: "ab" gives bytes 0x61
        /// 0x62, BitConverter yields "61-62", removing dashes gives "6162", and the path ends in
        /// active-matches/6162.json.
        /// </summary>
        private static string SavePath(string playerId)
        {
            string encodedId = BitConverter.ToString(Encoding.UTF8.GetBytes(playerId)).Replace("-", string.Empty);
            return Path.Combine(Application.persistentDataPath, "active-matches", encodedId + ".json");
        }

        /// <summary>
        /// Returns false for a blank id, a missing file, a version or player mismatch, a null
        /// model, or any read or parse exception. Because data is assigned before the checks, it
        /// can be non-null even when the method returns false, so callers should use it only on
        /// true.
        /// </summary>
        public static bool TryLoad(string playerId, out ActiveMatchData data)
        {
            data = null;
            if (string.IsNullOrWhiteSpace(playerId)) return false;
            try
            {
                string path = SavePath(playerId);
                if (!File.Exists(path)) return false;
                data = JsonUtility.FromJson<ActiveMatchData>(File.ReadAllText(path));
                // The null-conditional makes a null parse result compare as not equal to the
                // version, giving false before PlayerId is read. The id comparison is ordinal, so
                // ids that differ only in letter case do not match.
                return data?.Version == ActiveMatchData.CurrentVersion
                    && string.Equals(data.PlayerId, playerId, StringComparison.Ordinal)
                    && data.Model != null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Active match could not be loaded: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false without writing when the id is blank or data is null. Otherwise it stamps
        /// the id, writes JSON to a .tmp file beside the target, and moves or replaces that file
        /// into place.
        /// </summary>
        public static bool Save(string playerId, ActiveMatchData data)
        {
            if (string.IsNullOrWhiteSpace(playerId) || data == null) return false;
            try
            {
                // This changes the caller's object. It ensures the stored PlayerId always equals
                // the id used for the path, which TryLoad later requires.
                data.PlayerId = playerId;
                string path = SavePath(playerId);
                string temporaryPath = path + ".tmp";
                string directory = Path.GetDirectoryName(path);
                // Creates the active-matches folder on the first save, because File.WriteAllText
                // does not create missing directories.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(temporaryPath, JsonUtility.ToJson(data));
                // File.Replace needs an existing destination and is called with no backup file, so
                // a first save falls back to File.Move instead. If either step throws, the .tmp
                // file may be left behind, and Clear removes it.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Active match could not be saved: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the saved match and any leftover .tmp file. It does nothing for a blank id or
        /// absent files, and it logs rather than throws when a delete fails.
        /// </summary>
        public static void Clear(string playerId)
        {
            if (string.IsNullOrWhiteSpace(playerId)) return;
            try
            {
                string path = SavePath(playerId);
                string temporaryPath = path + ".tmp";
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Active match could not be cleared: " + exception.Message);
            }
        }
    }
}
