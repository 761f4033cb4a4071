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
        private void DrawStoryIntroPopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateStoryIntroPopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateStoryPopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawChapterOnePopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateChapterOnePopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawChapterTwoPopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateChapterTwoPopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawChapterThreePopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateChapterThreePopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawLaterChapterPopup(int chapter, string title, string text, bool unlocked) => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateLaterChapterPopupInput(Action close, Action confirm) => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawEpiloguePopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateEpiloguePopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawEnemyBioPopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateEnemyBioPopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateEnemyRosterPopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void DrawCommanderBioPopup() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateCommanderBioPopupInput() => throw new NotImplementedException("Story mode: intro, chapters, biographies and epilogue");
        private void UpdateOnlinePopupInput() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void UpdateCommanderNamePopupInput() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void UpdateIncomingDirectChallengeInput() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void DrawChatPopup() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void UpdateChatPopupInput() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void RegisterChatListAction(Rect rect, Action action) => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void DrawAwardOverview() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void UpdateAwardOverviewInput() => throw new NotImplementedException("Online popup, commander setup, direct challenges, chat and awards");
        private void UpdateAdminMenuInput() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void UpdateAccountManagementInput() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void DrawRewardAdministration() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void UpdateRewardAdministrationInput() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void DrawCreditsAdministration() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void UpdateCreditsAdministrationInput() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void DrawArmyDesigner() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void UpdateArmyDesignerInput() => throw new NotImplementedException("Admin menu, account management, rewards, credits and army designer");
        private void UpdateMessagingAdministrationInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void UpdateOnlineMessagingAdministrationInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void UpdateGlobalSystemMessageAdministrationInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void DrawAnnouncementAdministration() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void UpdateAnnouncementAdministrationInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void UpdateBugReportPopupInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void DrawBugReportAdministration() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void UpdateBugReportAdministrationInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private void UpdateBotAdministrationInput() => throw new NotImplementedException("Messaging, announcements, bug reports and bot administration");
        private bool HandleOnlineClockPress(Vector2 point) => throw new NotImplementedException("Online match between two running games on this machine");
    }

    public sealed partial class ArcBattleOnlineManager
    {
        public void StartQuickMatch() => throw new NotImplementedException("Online match between two running games on this machine");
    }
}
