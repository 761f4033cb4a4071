/*
 * Defines the client-side display name rule and the types that carry the server's answer to a name
 * change. TryValidate trims the input and checks it before any request is sent.
 * ChangeDisplayNameResponse is what the ChangeDisplayName Cloud Code endpoint returns, and the
 * profile service turns its error codes into the two exception types.
 */
using System;
using System.Text.RegularExpressions;
using Unity.Services.Authentication;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models.Data.Player;
using UnityEngine;

namespace ArchBattle
{
    public sealed class DisplayNameCooldownException : Exception
    {
        /// <summary>
        /// Null when the server response gave no next allowed time; it is copied straight from
        /// ChangeDisplayNameResponse.NextChangeAllowedAt.
        /// </summary>
        public DateTime? NextChangeAllowedAtUtc { get; }

        public DisplayNameCooldownException(DateTime? nextChangeAllowedAtUtc)
            : base("The display name can only be changed once every 30 days.")
        {
            NextChangeAllowedAtUtc = nextChangeAllowedAtUtc;
        }
    }

    public sealed class DisplayNameUnavailableException : Exception
    {
        public DisplayNameUnavailableException()
            : base("The display name is already in use.")
        {
        }
    }

    public sealed class ChangeDisplayNameResponse
    {
        public bool Success { get; set; }
        public string DisplayName { get; set; }
        public string ErrorCode { get; set; }
        public DateTime? NextChangeAllowedAt { get; set; }
    }

    public static class PlayerDisplayNameRules
    {
        private static readonly Regex ValidName = new Regex("^[A-Za-z0-9_-]{3,20}$", RegexOptions.CultureInvariant);
        public const int MaximumLength = 20;

        /// <summary>
        /// Null input is treated as empty, and the trimmed text is what gets matched, so "  ab_1 "
        /// passes as "ab_1" while " ab " trims to two characters and fails; normalized is filled in
        /// even on failure.
        /// </summary>
        public static bool TryValidate(string value, out string normalized, out string error)
        {
            normalized = (value ?? string.Empty).Trim();
            if (!ValidName.IsMatch(normalized))
            {
                error = Localization.T("Der Name muss 3–20 Zeichen lang sein und darf nur A–Z, 0–9, _ und - enthalten.", "The name must be 3–20 characters and may only contain A–Z, 0–9, _ and -.");
                return false;
            }

            error = string.Empty;
            return true;
        }
    }
}
