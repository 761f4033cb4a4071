/*
 * Client for the chat features of the ArcBattleBackend Cloud Code module: fetching the feed,
 * finding players by name, sending messages and blocking players. The private Call helper performs
 * the initialize-then-invoke sequence for the typed requests. BlockAsync repeats that sequence
 * inline because its endpoint call reads no reply. ChatFeed carries world, alliance and private
 * messages plus the blocked list in one reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed class ChatPlayer
    {
        public string PlayerId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    public sealed class ChatMessage
    {
        public string Id { get; set; } = string.Empty;
        public string SenderId { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string RecipientId { get; set; } = string.Empty;
        public string RecipientName { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public DateTime SentAtUtc { get; set; }
        public bool IsBot { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>
        /// Alongside Text, each message can carry German and English versions, and all three
        /// default to empty.
        /// </summary>
        public string TextGerman { get; set; } = string.Empty;
        public string TextEnglish { get; set; } = string.Empty;
    }

    public sealed class ChatFeed
    {
        public List<ChatMessage> World { get; set; } = new List<ChatMessage>();
        public List<ChatMessage> Alliance { get; set; } =
            new List<ChatMessage>();
        public List<ChatMessage> Private { get; set; } =
            new List<ChatMessage>();
        public List<ChatPlayer> Blocked { get; set; } =
            new List<ChatPlayer>();
        /// <summary>
        /// Reported with the feed, since an empty Alliance list alone does not show whether the
        /// player has an alliance.
        /// </summary>
        public bool HasAlliance { get; set; }
    }

    public sealed class ChatSendResponse
    {
        /// <summary>
        /// Has no initializer, so it stays null unless the reply contains a message, while Error
        /// starts empty.
        /// </summary>
        public ChatMessage Message { get; set; }
        public string Error { get; set; } = string.Empty;
    }

    public sealed class ArcBattleChatService
    {
        private const string Module = "ArcBattleBackend";

        /// <summary>
        /// RefreshAsync, FindAsync and SendAsync all go through here, so initialization always
        /// precedes their request.
        /// </summary>
        private static async Task<T> Call<T>(
            string endpoint,
            Dictionary<string, object> args)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<T>(Module, endpoint, args);
        }

        /// <summary>
        /// When callers omit worldChatOpen, the default false is still sent explicitly.
        /// </summary>
        public Task<ChatFeed> RefreshAsync(bool worldChatOpen = false) =>
            Call<ChatFeed>(
                "GetChat",
                new Dictionary<string, object>
                {
                    ["worldChatOpen"] = worldChatOpen
                });

        public Task<ChatPlayer> FindAsync(string name) =>
            Call<ChatPlayer>(
                "FindChatPlayer",
                new Dictionary<string, object> { ["displayName"] = name });

        /// <summary>
        /// id is sent under the key requestId. recipient and allianceChat are forwarded as given,
        /// with allianceChat false unless set.
        /// </summary>
        public Task<ChatSendResponse> SendAsync(
            string id,
            string text,
            string recipient,
            bool allianceChat = false)
        {
            return Call<ChatSendResponse>(
                "SendChatMessage",
                new Dictionary<string, object>
                {
                    ["requestId"] = id,
                    ["text"] = text,
                    ["recipientId"] = recipient,
                    ["allianceChat"] = allianceChat
                });
        }

        /// <summary>
        /// Uses the untyped call overload, so any reply body is ignored and only failures surface
        /// as exceptions.
        /// </summary>
        public async Task BlockAsync(string playerId, bool blocked)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            await CloudCodeService.Instance.CallModuleEndpointAsync(
                Module,
                "SetChatBlocked",
                new Dictionary<string, object>
                {
                    ["playerId"] = playerId,
                    ["blocked"] = blocked
                });
        }
    }
}
