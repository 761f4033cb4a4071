/*
 * Two plain data records: admin settings for online messaging, with an enable flag, German and
 * English templates and a world-chat option, and the status returned after publishing an online
 * announcement.
 */
namespace ArchBattle
{
    public sealed class OnlineMessagingAdminData
    {
        public bool Enabled { get; set; }
        public bool WebhookConfigured { get; set; }
        public string MessageTemplateGerman { get; set; } = string.Empty;
        public string MessageTemplateEnglish { get; set; } = string.Empty;
        public bool PostToWorldChat { get; set; }
    }

    public sealed class OnlineAnnouncementResultData
    {
        public string Status { get; set; } = string.Empty;
        public bool Published { get; set; }
        /// <summary>
        /// Nullable, so it stays null when no next allowed time is given.
        /// </summary>
        public System.DateTime? NextAllowedAtUtc { get; set; }
    }
}
