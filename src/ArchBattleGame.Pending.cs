using System;
using UnityEngine;

namespace ArchBattle
{
    // Members that later issues write for real; each issue deletes its lines, the last one this file.
    public sealed partial class ArchBattleGame
    {
        private void UpdateRankingsPopupInput() => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void DrawRankingsPopup() => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void DrawPlayerHonors() => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void DrawPlayerProfileView() => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void DrawAllianceBrowser() => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void DrawAllianceDetailsPopup() => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void DrawAllianceInvitations(bool compact) => throw new NotImplementedException("Rankings, player profiles and alliances");
        private void ReportPlayerOnlineAfterRankingReady() => throw new NotImplementedException("Rankings, player profiles and alliances");
    }
}
