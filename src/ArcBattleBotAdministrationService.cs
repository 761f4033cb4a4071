/*
 * Wraps the bot administration endpoints of the ArcBattleBackend Cloud Code module for an admin
 * client. Each call first awaits ArcBattleUgsServices.EnsureInitializedAsync, then sends a
 * dictionary of named arguments and deserializes the reply. The configuration, activation and
 * rename calls each return a full BotAdministrationData snapshot, so a caller can replace its
 * whole view with the result instead of patching local state. The simulation call returns only a
 * short BotSimulationResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    /// <summary>
    /// Settings sent whole to UpdateBotConfiguration. The property initializers give a new instance
    /// 60 bots, 12 matches per interval, skills from 1 to 100 and an even alliance split.
    /// </summary>
    public sealed class BotAdministrationConfiguration
    {
        public bool Enabled { get; set; } = true;
        public int BotCount { get; set; } = 60;
        public int MatchesPerInterval { get; set; } = 12;
        public int MinSkill { get; set; } = 1;
        public int MaxSkill { get; set; } = 100;
        public string SkillDistribution { get; set; } = "Normal";
        /// <summary>
        /// The two default shares sum to 1.0. Edited shares are sent unchanged, and nothing here
        /// checks that they still sum to 1.
        /// </summary>
        public Dictionary<string, double> AllianceDistribution { get; set; } =
            new Dictionary<string, double>
            {
                ["Helion"] = .5,
                ["Dominion"] = .5
            };
        /// <summary>
        /// Nullable, so a new configuration carries no ceiling value until one is set.
        /// </summary>
        public long? BotRatingCeiling { get; set; }
    }

    public sealed class BotAdministrationEntry
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Faction { get; set; } = string.Empty;
        public string HomeAllianceId { get; set; } = string.Empty;
        public string HomeAlliance { get; set; } = string.Empty;
        public string AllianceId { get; set; } = string.Empty;
        public string Alliance { get; set; } = string.Empty;
        public string CommanderProfileId { get; set; } = string.Empty;
        public string Bio { get; set; } = string.Empty;
        public bool IsBot { get; set; }
        public bool Active { get; set; }
        public int Skill { get; set; }
        public int Activity { get; set; }
        public long Rating { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int Matches { get; set; }
        public DateTime? LastMatchAt { get; set; }
        /// <summary>
        /// Declared as object, so no structure is imposed on this value on the client side.
        /// </summary>
        public object AwardState { get; set; }
    }

    public sealed class BotAdministrationData
    {
        public BotAdministrationConfiguration Configuration { get; set; } =
            new BotAdministrationConfiguration();
        public List<BotAdministrationEntry> Bots { get; set; } =
            new List<BotAdministrationEntry>();
        /// <summary>
        /// These summary fields are filled from the server reply and are not computed here from
        /// Bots.
        /// </summary>
        public int BotCount { get; set; }
        public int ActiveBots { get; set; }
        public long MinRating { get; set; }
        public long MaxRating { get; set; }
        public double AverageRating { get; set; }
        public DateTime? LastSimulationAt { get; set; }
    }

    public sealed class BotSimulationResult
    {
        public bool Enabled { get; set; }
        public string Status { get; set; } = string.Empty;
        public int ActiveBots { get; set; }
        public int MatchesSimulated { get; set; }
    }

    public sealed class ArcBattleBotAdministrationService :
        IArcBattleBotAdministrationService
    {
        /// <summary>
        /// Module name shared by every call in this class, and it must match the deployed module's
        /// name.
        /// </summary>
        private const string ModuleName = "ArcBattleBackend";

        public async Task<BotAdministrationData> GetAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<BotAdministrationData>(
                    ModuleName,
                    "GetBotAdministration",
                    new Dictionary<string, object>());
        }

        public async Task<BotAdministrationData> UpdateConfigurationAsync(
            BotAdministrationConfiguration configuration)
        {
            // Rejects null before initialization, so bad input fails without any service call.
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<BotAdministrationData>(
                    ModuleName,
                    "UpdateBotConfiguration",
                    new Dictionary<string, object>
                    {
                        ["configuration"] = configuration
                    });
        }

        public async Task<BotAdministrationData> SetActiveAsync(
            string botId,
            bool active)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<BotAdministrationData>(
                    ModuleName,
                    "SetBotActive",
                    new Dictionary<string, object>
                    {
                        ["botId"] = botId,
                        ["active"] = active
                    });
        }

        /// <summary>
        /// Reuses the SetBotActive endpoint with an extra displayName argument, so every rename
        /// also sends an active value alongside the new name.
        /// </summary>
        public async Task<BotAdministrationData> RenameAsync(
            string botId,
            bool active,
            string displayName)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<BotAdministrationData>(
                    ModuleName,
                    "SetBotActive",
                    new Dictionary<string, object>
                    {
                        ["botId"] = botId,
                        ["active"] = active,
                        ["displayName"] = displayName
                    });
        }

        /// <summary>
        /// Sends an empty argument set and returns the server's run summary, which reports whether
        /// simulation was enabled and how many matches were simulated.
        /// </summary>
        public async Task<BotSimulationResult> RunSimulationAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<BotSimulationResult>(
                    ModuleName,
                    "RunBotSimulation",
                    new Dictionary<string, object>());
        }
    }
}
