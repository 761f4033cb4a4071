/*
 * Records one moment of the arena duel as plain serializable values: both fighters' cooldowns,
 * dashes, shields and directions, plus supply, hazard and critical-zone timers.
 */
namespace ArchBattle {
    using UnityEngine;

    /// <summary>
    /// All fields are public and serializable, so JsonUtility can copy the whole snapshot with no
    /// custom code.
    /// </summary>
    [System.Serializable] public sealed class ArenaActionSnapshot {
        public float AttackerCooldown, DefenderCooldown, AttackerDash, DefenderDash, AttackerShield, DefenderShield;
        public Vector2 AttackerDirection, DefenderDirection;
        public int SupplyKind, SupplyVariant;
        public Vector2 SupplyPosition;
        public float SupplyRemaining, SupplyArrival, SpecialSupplyLife, SupplyResultRemaining, AttackerSupplyClaim, DefenderSupplyClaim;
        public int SupplyResult;
        public Vector2 SupplyResultPosition;
        public int HazardPhase;
        public Rect HazardArea;
        public float HazardRemaining, HazardImpactRemaining;
        public bool CriticalZoneActive;
        public float CriticalZoneRemaining;
    }
}
