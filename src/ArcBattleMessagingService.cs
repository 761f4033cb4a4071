/*
 * Handles online-presence announcements and their admin settings in the ArcBattleBackend Cloud
 * Code module. Player code reports itself online through ReportPlayerOnlineAsync, which tolerates
 * a missing endpoint. Admin code reads and saves the messaging configuration, triggers a test, and
 * sends a system message in German and English. Every method awaits
 * ArcBattleUgsServices.EnsureInitializedAsync first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed class ArcBattleMessagingService
    {
        private const string ModuleName = "ArcBattleBackend";

        public async Task<OnlineAnnouncementResultData> ReportPlayerOnlineAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            // Initialization sits outside the try, so its failures propagate, and only the
            // endpoint call itself is guarded.
            try
            {
                return await CloudCodeService.Instance
                    .CallModuleEndpointAsync<OnlineAnnouncementResultData>(
                        ModuleName,
                        "ReportPlayerOnline",
                        new Dictionary<string, object>());
            }
            catch (CloudCodeException exception)
                when (exception.Reason == CloudCodeExceptionReason.NotFound)
            {
                // A NotFound reason from Cloud Code becomes a result with Status "NotAvailable"
                // instead of an exception, and any other reason still throws.
                return new OnlineAnnouncementResultData
                {
                    Status = "NotAvailable"
                };
            }
        }
        public async Task<OnlineMessagingAdminData> GetAdminAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<OnlineMessagingAdminData>(
                    ModuleName,
                    "GetAdminMessagingConfiguration",
                    new Dictionary<string, object>());
        }

        /// <summary>
        /// A null or blank webhookUrl sends replaceWebhook false, and any non-blank URL sends true.
        /// For example, null becomes "" with false, and "  " goes out unchanged with false. Null
        /// templates become empty strings.
        /// </summary>
        public async Task<OnlineMessagingAdminData> SaveAdminAsync(
            bool enabled,
            string webhookUrl,
            string messageTemplateGerman,
            string messageTemplateEnglish,
            bool postToWorldChat)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<OnlineMessagingAdminData>(
                    ModuleName,
                    "UpdateAdminMessagingConfiguration",
                    new Dictionary<string, object>
                    {
                        ["enabled"] = enabled,
                        ["webhookUrl"] = webhookUrl ?? string.Empty,
                        ["replaceWebhook"] = !string.IsNullOrWhiteSpace(
                            webhookUrl),
                        ["messageTemplateGerman"] =
                            messageTemplateGerman ?? string.Empty,
                        ["messageTemplateEnglish"] =
                            messageTemplateEnglish ?? string.Empty,
                        ["postToWorldChat"] = postToWorldChat
                    });
        }

        /// <summary>
        /// Sends no arguments and reads no reply, so only a failed call reaches the caller.
        /// </summary>
        public async Task TestAdminAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            await CloudCodeService.Instance.CallModuleEndpointAsync(
                ModuleName,
                "TestAdminMessaging",
                new Dictionary<string, object>());
        }

        /// <summary>
        /// Null texts become empty strings, and postToDiscord is forwarded as given.
        /// </summary>
        public async Task SendSystemMessageAdminAsync(
            string messageGerman,
            string messageEnglish,
            bool postToDiscord)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            await CloudCodeService.Instance.CallModuleEndpointAsync(
                ModuleName,
                "SendAdminMessagingSystemMessage",
                new Dictionary<string, object>
                {
                    ["messageGerman"] = messageGerman ?? string.Empty,
                    ["messageEnglish"] = messageEnglish ?? string.Empty,
                    ["postToDiscord"] = postToDiscord
                });
        }
    }
}
