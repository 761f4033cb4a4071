using System;
using UnityEngine;

namespace ArchBattle
{
    // Members that later issues write for real; each issue deletes its lines, the last one this file.
    public sealed partial class ArchBattleGame
    {
        private void UpdateMatchSetupInput() => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private void UpdateSoundPopupInput() => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private void UpdateConfirmationInput() => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private bool UpdateBoardPanelTabInput() => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private bool HandleBoardLocalUiPress(Vector2 point) => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private bool HandleBoardPanelPress(Vector2 point) => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private void UpdateLyraGateChoiceInput() => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
        private void UpdateCassianGateChoiceInput() => throw new NotImplementedException("Main menu, match setup, sound settings and the offline match");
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
