/*
 * Serializable data for online match setup: the shared host-and-guest state, and a smaller
 * guest-side record.
 */
using System;

namespace ArchBattle
{
    [Serializable]
    public sealed class OnlineMatchSetupState
    {
        /// <summary>
        /// The field initializers give a new setup a map size of 11 with arena combat enabled.
        /// </summary>
        public int MapSize = 11;
        public bool RandomMap;
        public MapBiome Biome;
        public bool ArenaCombat = true;
        public bool HostAllowsArenaCombat;
        public bool GuestAllowsArenaCombat;
        public int HostOfficerMask;
        public int GuestOfficerMask;
        public string HostPlayerName = string.Empty;
        public string GuestPlayerName = string.Empty;
        public string HostArmyColorsJson = string.Empty;
        public string GuestArmyColorsJson = string.Empty;
        public bool HostCheckedIn;
        public bool GuestCheckedIn;
        public bool GuestSelectionExtension;
        /// <summary>
        /// Zero until a deadline is assigned.
        /// </summary>
        public long SetupDeadlineUnixMilliseconds;
    }

    /// <summary>
    /// Holds the guest's subset of the setup, with unprefixed arena and army color fields, plus
    /// AdminTestMapJson, which OnlineMatchSetupState lacks.
    /// </summary>
    [Serializable]
    internal sealed class GuestMatchSetupState
    {
        public int GuestOfficerMask;
        public bool GuestCheckedIn;
        public bool AllowsArenaCombat;
        public string GuestPlayerName = string.Empty;
        public string ArmyColorsJson = string.Empty;
        public string AdminTestMapJson = string.Empty;
    }
}
