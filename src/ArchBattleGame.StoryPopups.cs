/*
 * Drives the story-mode popups: the intro text, the Alliance and Dominion commander rosters,
 * commander and opponent biographies, the six chapter documents, the epilogue, the chapter mission
 * picker, and the sound settings panel. Each popup pairs a Draw method for the immediate-mode GUI
 * with an Update method that hit-tests one pointer press against the same rects, so the two must
 * agree on geometry and on which buttons exist. The document popups share one scroll position,
 * maximum and drag pointer. DrawStoryDocument measures the maximum and the scrolling code clamps
 * against it. Chapter progress is a chain of flags saved to PlayerPrefs. Opening a chapter can
 * first detour through its opponent's biography, which continues into the chapter once confirmed.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using Unity.Services.CloudSave.Models.Data.Player;
using Unity.Services.Core;
using Unity.Services.Core.Environments;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Networking;
using MultiplayerService = Unity.Services.Multiplayer.MultiplayerService;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Dims the whole design area, then draws six mission buttons for storyMissionPopupChapter
        /// plus a close button. The input method further down uses the same rects.
        /// </summary>
        private void DrawStoryMissionPopup()
        {
            GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.82f), 0f, 0f);
            DrawSignalWindowFrame(new Rect(390f, 70f, 500f, 580f), new Color32(3, 15, 26, 253));

            Rect title = new Rect(420f, 90f, 440f, 62f);
            DrawChamferedFrame(title, new Color32(5, 22, 36, 255), new Color32(13, 87, 128, 255), 3f, 11f);
            GUI.Label(title, StoryMissionPopupTitle(), popupTitleStyle);

            // Slots are zero-based while missions are one-based, so slot 0 asks about mission 1.
            for (int index = 0; index < 6; index++)
            {
                bool unlocked = IsStoryMissionUnlocked(storyMissionPopupChapter, index + 1);
                // Only missions 1 to 3 of chapter 1 have titles; every other slot falls back to
                // "Mission n", which reads the same in both languages.
                string rewardDisplay = storyMissionPopupChapter == 1 && index == 0
                    ? Localization.T("Zeit gewinnen", "Buying Time")
                    : storyMissionPopupChapter == 1 && index == 1
                        ? Localization.T("Die falsche Front", "The False Front")
                        : storyMissionPopupChapter == 1 && index == 2
                            ? Localization.T("Das tote Relais", "The Dead Relay")
                            : Localization.T($"Mission {index + 1}", $"Mission {index + 1}");
                // The unlocked flag picks the accent (orange when unlocked, cyan when locked) and
                // is also passed for both of the button's remaining flags.
                DrawMatchSetupImageButton(StoryMissionPopupMissionRect(index), rewardDisplay, unlocked ? Orange : Cyan, unlocked, unlocked);
            }

            // This rect is repeated literally in UpdateStoryMissionPopupInput; change both
            // together.
            DrawImageActionButton(new Rect(530f, 555f, 220f, 54f), Localization.T("SCHLIESSEN", "CLOSE"));
        }

        private void UpdateStoryMissionPopupInput()
        {
            // Nothing happens on frames without a pointer press.
            if (!TryGetPointerPress(out Vector2 pointerPoint)) return;

            // Close is tested before the mission slots, so it wins wherever the areas overlap.
            if (new Rect(530f, 555f, 220f, 54f).Contains(pointerPoint))
            {
                CloseStoryMissionPopup();
                return;
            }

            for (int index = 0; index < 6; index++)
            {
                // Stops at the first slot containing the press. A press on a locked slot still
                // ends the loop without doing anything.
                if (!StoryMissionPopupMissionRect(index).Contains(pointerPoint)) continue;

                if (IsStoryMissionUnlocked(storyMissionPopupChapter, index + 1))
                {
                    int chapter = storyMissionPopupChapter;
                    // Only chapter 1 missions lead anywhere. For chapters 2 to 6 an unlocked click
                    // is consumed silently. Resolving first keeps the picker open when the mission
                    // cannot be loaded.
                    if (chapter == 1 && TryResolveStoryMission(chapter, index + 1, out _))
                    {
                        // The chapter is cleared before OpenChapterOnePopup runs. That method
                        // repeats the unlock and resolve checks and may show the opponent
                        // biography instead of the chapter document.
                        storyMissionPopupChapter = 0;
                        OpenChapterOnePopup(index + 1);
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Each chapter needs the previous one unlocked and completed. Chapter 3, for example,
        /// needs storyIntroConfirmed, chapterOneCompleted and chapterTwoCompleted all true.
        /// </summary>
        private bool IsChapterOneUnlocked => storyIntroConfirmed;
        private bool IsChapterTwoUnlocked => IsChapterOneUnlocked && chapterOneCompleted;
        private bool IsChapterThreeUnlocked => IsChapterTwoUnlocked && chapterTwoCompleted;
        private bool IsChapterFourUnlocked => IsChapterThreeUnlocked && chapterThreeCompleted;
        private bool IsChapterFiveUnlocked => IsChapterFourUnlocked && chapterFourCompleted;
        private bool IsChapterSixUnlocked => IsChapterFiveUnlocked && chapterFiveCompleted;
        /// <summary>
        /// adminMissionsUnlocked bypasses the chain for any chapter number. Without it, numbers
        /// outside 1 to 6 are locked.
        /// </summary>
        private bool IsChapterUnlocked(int chapter) => adminMissionsUnlocked || chapter switch
        {
            1 => IsChapterOneUnlocked,
            2 => IsChapterTwoUnlocked,
            3 => IsChapterThreeUnlocked,
            4 => IsChapterFourUnlocked,
            5 => IsChapterFiveUnlocked,
            6 => IsChapterSixUnlocked,
            _ => false
        };

        /// <summary>
        /// Unknown chapter numbers count as not completed.
        /// </summary>
        private bool IsChapterCompleted(int chapter) => chapter switch
        {
            1 => chapterOneCompleted,
            2 => chapterTwoCompleted,
            3 => chapterThreeCompleted,
            4 => chapterFourCompleted,
            5 => chapterFiveCompleted,
            6 => chapterSixCompleted,
            _ => false
        };

        /// <summary>
        /// Reads the non-enemy roster entry at index 3, which is the first card drawn from the
        /// female concept sheet.
        /// </summary>
        private string SelectedStoryCommanderName => CharacterName(false, 3);

        /// <summary>
        /// Picks whichever of the two names is not the selected commander, so the analyst and the
        /// commander never share a name when the commander is one of them.
        /// </summary>
        private string ChapterTwoAnalystName => SelectedStoryCommanderName == "Lyra Sen" ? "Elara Voss" : "Lyra Sen";

        /// <summary>
        /// Resetting the scroll and any drag in progress makes the intro start at the top, even
        /// after another document left a different position.
        /// </summary>
        private void OpenStoryPopup()
        {
            PlayMainMenuUi();
            storyIntroScrollPosition = Vector2.zero;
            storyIntroDragPointer = 0;
            storyIntroPopupOpen = true;
        }

        private void CloseStoryIntroPopup()
        {
            storyIntroPopupOpen = false;
            PlayUi();
        }

        /// <summary>
        /// Persists the confirmation right away, which unlocks chapter 1. It then moves straight on
        /// to the Alliance roster, whose continue button leads to the Dominion roster.
        /// </summary>
        private void ConfirmStoryIntro()
        {
            storyIntroConfirmed = true;
            PlayerPrefs.SetInt(StoryIntroConfirmedPrefKey, 1);
            PlayerPrefs.Save();
            storyIntroPopupOpen = false;
            storyPopupOpen = true;
            PlayUi();
        }

        private void DrawStoryIntroPopup() => DrawStoryDocument(Localization.T("STORY-MODUS", "STORY MODE"),
            Localization.T(adminStoryGerman, adminStoryEnglishText), Localization.T("BESTÄTIGEN", "CONFIRM"));
        /// <summary>
        /// The intro has both buttons, so the close and confirm rects from DrawStoryDocument apply.
        /// </summary>
        private void UpdateStoryIntroPopupInput() => UpdateLaterChapterPopupInput(CloseStoryIntroPopup, ConfirmStoryIntro);

        /// <summary>
        /// Chapter 1 mission 1 resolves by a fixed system id. Any other pair takes the first
        /// non-system built-in with that chapter and mission, replaced by its stored override if
        /// one exists.
        /// </summary>
        private bool TryResolveStoryMission(int chapter, int mission, out MissionDefinition definition)
        {
            if (chapter == 1 && mission == 1)
                return TryResolveSystemMission("system.chapter-1.mission-1", out definition);

            foreach (MissionDefinition candidate in BuiltInMissionStorage.LoadAll())
            {
                if (candidate.Chapter != chapter || candidate.Mission != mission ||
                    candidate.IsSystemDefinition) continue;
                // A stored override takes precedence over the built-in definition with the same
                // id.
                definition = MissionLibraryStorage.TryLoadSystemOverride(candidate.Id, out MissionDefinition updated) ? updated : candidate;
                // Success requires a map. The search ends at the first match, so a matching entry
                // without a map yields false and later candidates are not tried.
                return definition?.Map != null;
            }

            // No built-in matched the chapter and mission.
            definition = null;
            return false;
        }

        /// <summary>
        /// The resolved mission is written to selectedChapterOneMission even when the opponent
        /// biography intercepts. Confirming that biography opens chapter 1's document, whose
        /// confirm then starts this mission. A failed resolve leaves the field null.
        /// </summary>
        private void OpenChapterOnePopup(int mission = 1)
        {
            if (!IsStoryMissionUnlocked(1, mission)) return;
            if (!TryResolveStoryMission(1, mission, out selectedChapterOneMission)) return;
            if (TryOpenEnemyIntroduction(1)) return;
            OpenChapterDocument(1);
        }

        /// <summary>
        /// Exactly one of the six flags ends up true. A number outside 1 to 6 clears all of them.
        /// The scroll is reset so each document opens at its top.
        /// </summary>
        private void OpenChapterDocument(int chapter)
        {
            storyIntroScrollPosition = Vector2.zero;
            storyIntroDragPointer = 0;
            chapterOnePopupOpen = chapter == 1;
            chapterTwoPopupOpen = chapter == 2;
            chapterThreePopupOpen = chapter == 3;
            chapterFourPopupOpen = chapter == 4;
            chapterFivePopupOpen = chapter == 5;
            chapterSixPopupOpen = chapter == 6;
            PlayUi();
        }

        /// <summary>
        /// Dropping the selected mission means a later confirm cannot start a stale one.
        /// </summary>
        private void CloseChapterOnePopup()
        {
            chapterOnePopupOpen = false;
            selectedChapterOneMission = null;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// The mission is copied before the field is cleared. A null mission or mission 1 takes the
        /// dedicated chapter-one start. Any other mission, say 2, sets versusComputer and starts
        /// through StartStoryMission. Chapter 1 is not marked completed here.
        /// </summary>
        private void ConfirmChapterOne()
        {
            MissionDefinition mission = selectedChapterOneMission;
            chapterOnePopupOpen = false;
            selectedChapterOneMission = null;
            storyIntroDragPointer = 0;
            if (mission == null || mission.Mission == 1)
            {
                StartChapterOneMission();
                return;
            }

            versusComputer = true;
            StartStoryMission(mission);
        }

        /// <summary>
        /// Localizes first, then substitutes the commander's name into whichever language was
        /// chosen.
        /// </summary>
        private void DrawChapterOnePopup() => DrawStoryDocument(Localization.T("KAPITEL 1", "CHAPTER 1"),
            Localization.T(GermanChapterOneText, EnglishChapterOneText).Replace("{COMMANDER}", SelectedStoryCommanderName),
            Localization.T("MISSION STARTEN", "START MISSION"));
        private void UpdateChapterOnePopupInput() => UpdateLaterChapterPopupInput(CloseChapterOnePopup, ConfirmChapterOne);

        /// <summary>
        /// Mirrors OpenLaterChapterPopup: the unlock check first, then the opponent introduction,
        /// then the document.
        /// </summary>
        private void OpenChapterTwoPopup()
        {
            if (!IsChapterTwoUnlocked) return;
            if (TryOpenEnemyIntroduction(2)) return;
            OpenChapterDocument(2);
        }

        private void CloseChapterTwoPopup()
        {
            chapterTwoPopupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// {ANALYST} is substituted in both language texts before DrawLaterChapterPopup picks one.
        /// That method then fills in {COMMANDER}.
        /// </summary>
        private void DrawChapterTwoPopup() => DrawLaterChapterPopup(2, GermanChapterTwoText.Replace("{ANALYST}", ChapterTwoAnalystName),
            EnglishChapterTwoText.Replace("{ANALYST}", ChapterTwoAnalystName), false);
        private void UpdateChapterTwoPopupInput() => UpdateLaterChapterPopupInput(CloseChapterTwoPopup, ConfirmChapterTwo);

        /// <summary>
        /// Completing chapter 2 is what unlocks chapter 3 in the chain above. Saving immediately
        /// keeps the flag if the app stops before PlayerPrefs would otherwise be written.
        /// </summary>
        private void ConfirmChapterTwo()
        {
            chapterTwoCompleted = true;
            PlayerPrefs.SetInt(ChapterTwoCompletedPrefKey, 1);
            PlayerPrefs.Save();
            chapterTwoPopupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        private void OpenChapterThreePopup()
        {
            if (!IsChapterThreeUnlocked) return;
            if (TryOpenEnemyIntroduction(3)) return;
            OpenChapterDocument(3);
        }

        private void CloseChapterThreePopup()
        {
            chapterThreePopupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        private void DrawChapterThreePopup() => DrawLaterChapterPopup(3, GermanChapterThreeText, EnglishChapterThreeText, false);
        private void UpdateChapterThreePopupInput() => UpdateLaterChapterPopupInput(CloseChapterThreePopup, ConfirmChapterThree);

        /// <summary>
        /// Completing chapter 3 unlocks chapter 4.
        /// </summary>
        private void ConfirmChapterThree()
        {
            chapterThreeCompleted = true;
            PlayerPrefs.SetInt(ChapterThreeCompletedPrefKey, 1);
            PlayerPrefs.Save();
            chapterThreePopupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// The unlock flag is read at the moment of the call and passed by value.
        /// </summary>
        private void OpenChapterFourPopup() => OpenLaterChapterPopup(4, IsChapterFourUnlocked);
        private void OpenChapterFivePopup() => OpenLaterChapterPopup(5, IsChapterFiveUnlocked);
        private void OpenChapterSixPopup() => OpenLaterChapterPopup(6, IsChapterSixUnlocked);

        /// <summary>
        /// The opponent introduction is tried before the document. When it opens, the document
        /// follows only after the biography is confirmed.
        /// </summary>
        private void OpenLaterChapterPopup(int chapter, bool unlocked)
        {
            if (!unlocked) return;
            if (TryOpenEnemyIntroduction(chapter)) return;
            OpenChapterDocument(chapter);
        }

        /// <summary>
        /// The field is passed by ref so one helper can clear any chapter's flag.
        /// </summary>
        private void CloseChapterFourPopup() => CloseLaterChapterPopup(ref chapterFourPopupOpen);
        private void CloseChapterFivePopup() => CloseLaterChapterPopup(ref chapterFivePopupOpen);
        private void CloseChapterSixPopup() => CloseLaterChapterPopup(ref chapterSixPopupOpen);

        /// <summary>
        /// Clearing the drag pointer stops a drag that was in progress from carrying over into the
        /// next document that opens.
        /// </summary>
        private void CloseLaterChapterPopup(ref bool popupOpen)
        {
            popupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        private void DrawChapterFourPopup() => DrawLaterChapterPopup(4, GermanChapterFourText, EnglishChapterFourText, false);
        private void DrawChapterFivePopup() => DrawLaterChapterPopup(5, GermanChapterFiveText, EnglishChapterFiveText, false);
        /// <summary>
        /// Only chapter six passes true, which swaps the confirm label to the epilogue wording.
        /// </summary>
        private void DrawChapterSixPopup() => DrawLaterChapterPopup(6, GermanChapterSixText, EnglishChapterSixText, true);
        private void UpdateChapterFourPopupInput() => UpdateLaterChapterPopupInput(CloseChapterFourPopup, ConfirmChapterFour);
        private void UpdateChapterFivePopupInput() => UpdateLaterChapterPopupInput(CloseChapterFivePopup, ConfirmChapterFive);
        private void UpdateChapterSixPopupInput() => UpdateLaterChapterPopupInput(CloseChapterSixPopup, ConfirmChapterSix);

        /// <summary>
        /// Chapter six is the last one: confirming it opens the epilogue.
        /// </summary>
        private void DrawLaterChapterPopup(int chapter, string germanText, string englishText, bool lastChapter) =>
            DrawStoryDocument(Localization.T($"KAPITEL {chapter}", $"CHAPTER {chapter}"),
                Localization.T(germanText, englishText).Replace("{COMMANDER}", SelectedStoryCommanderName),
                lastChapter ? Localization.T("ZUM EPILOG", "TO THE EPILOGUE") : Localization.T("ABSCHLIESSEN", "COMPLETE"));

        /// <summary>
        /// Without a confirm action the document has only its centred close button.
        /// </summary>
        private void UpdateLaterChapterPopupInput(Action close, Action confirm)
        {
            // Scrolling runs before the press check, so keys, the wheel and drags work on frames
            // without a new press.
            UpdateStoryIntroScrolling();
            if (!TryGetPointerPress(out Vector2 pointerPoint)) return;
            // Without a confirm action the single close button sits at ChapterOneCloseRect,
            // matching DrawStoryDocument when its confirm label is null. Callers must pass a null
            // confirm exactly when the draw passes a null label.
            if ((confirm == null ? ChapterOneCloseRect : StoryIntroCloseRect).Contains(pointerPoint)) close();
            else if (confirm != null && StoryIntroConfirmRect.Contains(pointerPoint)) confirm();
        }

        /// <summary>
        /// Story texts, chapters, the epilogue and biographies share one layout and one scroll
        /// state. A biography shows the portrait left of its text, in EnemyBioScrollRect.
        /// </summary>
        private void DrawStoryDocument(string title, string text, string confirmLabel, CharacterProfileData character = null)
        {
            GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.82f), 0f, 0f);
            // The null-conditional comparison treats a missing character as non-enemy, so story
            // texts use the blue palette and opponent bios the red one.
            bool enemy = character?.IsEnemy == true;
            DrawSignalWindowFrame(StoryIntroPanelRect, enemy ? new Color32(18, 8, 12, 253) : new Color32(3, 15, 26, 253));
            Rect titleRect = new Rect(225f, 58f, 830f, 62f);
            DrawChamferedFrame(titleRect, enemy ? new Color32(29, 12, 14, 255) : new Color32(5, 22, 36, 255), enemy ? new Color32(151, 42, 34, 255) : new Color32(13, 87, 128, 255), 3f, 11f);
            GUI.Label(titleRect, title, popupTitleStyle);

            // Only biographies pass a character, so only they show a portrait and use the narrower
            // bio viewport.
            if (character != null) DrawAdminCharacterPortrait(new Rect(225f, 132f, 245f, 245f), character);
            Rect viewport = character != null ? EnemyBioScrollRect : StoryIntroScrollRect;
            // The text is measured at the viewport width, because wrapping determines its height.
            // A 900-unit text in a 400-unit viewport gives a maximum scroll of 500.
            float height = storyBodyStyle.CalcHeight(new GUIContent(text), viewport.width);
            // The scrolling in Update clamps against the maximum measured here.
            storyIntroMaxScroll = Mathf.Max(0f, height - viewport.height);
            // Clamping here handles a switch from a long document to a shorter one, where the old
            // position could exceed the new maximum.
            ClampStoryIntroScroll();
            // The group clips the label to the viewport. Shifting the label up by the scroll
            // offset shows the lower part of the text.
            GUI.BeginGroup(viewport);
            GUI.Label(new Rect(0f, -storyIntroScrollPosition.y, viewport.width, height), text, storyBodyStyle);
            GUI.EndGroup();

            // A null label means a close-only layout with one button at ChapterOneCloseRect, the
            // rect the input handler tests when confirm is null.
            if (confirmLabel == null)
            {
                DrawImageActionButton(ChapterOneCloseRect, Localization.T("SCHLIESSEN", "CLOSE"));
                return;
            }
            DrawImageActionButton(StoryIntroCloseRect, Localization.T("SCHLIESSEN", "CLOSE"));
            DrawImageActionButton(StoryIntroConfirmRect, confirmLabel);
        }

        private void ConfirmChapterFour()
        {
            chapterFourCompleted = true;
            PlayerPrefs.SetInt(ChapterFourCompletedPrefKey, 1);
            PlayerPrefs.Save();
            chapterFourPopupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        private void ConfirmChapterFive()
        {
            chapterFiveCompleted = true;
            PlayerPrefs.SetInt(ChapterFiveCompletedPrefKey, 1);
            PlayerPrefs.Save();
            chapterFivePopupOpen = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// Unlike the other chapter confirms, this one resets the scroll itself, because it opens
        /// the epilogue directly instead of going through OpenChapterDocument.
        /// </summary>
        private void ConfirmChapterSix()
        {
            chapterSixCompleted = true;
            PlayerPrefs.SetInt(ChapterSixCompletedPrefKey, 1);
            PlayerPrefs.Save();
            chapterSixPopupOpen = false;
            storyIntroScrollPosition = Vector2.zero;
            storyIntroDragPointer = 0;
            epiloguePopupOpen = true;
            PlayUi();
        }

        /// <summary>
        /// Closing is the only way out of the epilogue, so closing it also records it as seen and
        /// saves that.
        /// </summary>
        private void CloseEpiloguePopup()
        {
            epiloguePopupOpen = false;
            epilogueSeen = true;
            PlayerPrefs.SetInt(EpilogueSeenPrefKey, 1);
            PlayerPrefs.Save();
            storyIntroDragPointer = 0;
            PlayUi();
        }

        private void DrawEpiloguePopup() => DrawStoryDocument(Localization.T("EPILOG", "EPILOGUE"), Localization.T(GermanEpilogueText, EnglishEpilogueText), null);
        /// <summary>
        /// A null confirm matches the null label in DrawEpiloguePopup, so only the close button at
        /// ChapterOneCloseRect responds.
        /// </summary>
        private void UpdateEpiloguePopupInput() => UpdateLaterChapterPopupInput(CloseEpiloguePopup, null);

        private void UpdateStoryIntroScrolling()
        {
            // This must choose the same viewport as DrawStoryDocument: biographies use
            // EnemyBioScrollRect, everything else uses StoryIntroScrollRect.
            Rect activeRect = enemyBioPopupOpen || commanderBioPopupOpen ? EnemyBioScrollRect : StoryIntroScrollRect;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                float delta = 0f;
                // Held arrows scroll 310 design units per second on unscaled time, about 5.2 units
                // per frame at 60 fps, and still move while the time scale is zero.
                if (keyboard.downArrowKey.isPressed) delta += 310f * Time.unscaledDeltaTime;
                if (keyboard.upArrowKey.isPressed) delta -= 310f * Time.unscaledDeltaTime;
                // Page keys jump 80 percent of the viewport, so some lines stay visible. A
                // 400-unit viewport moves 320.
                if (keyboard.pageDownKey.wasPressedThisFrame) delta += activeRect.height * 0.8f;
                if (keyboard.pageUpKey.wasPressedThisFrame) delta -= activeRect.height * 0.8f;
                // Home and End set the position outright, and any arrow delta is still added
                // afterwards. The final clamp keeps the result in range.
                if (keyboard.homeKey.wasPressedThisFrame) storyIntroScrollPosition.y = 0f;
                // End uses the maximum measured during the last draw.
                if (keyboard.endKey.wasPressedThisFrame) storyIntroScrollPosition.y = storyIntroMaxScroll;
                storyIntroScrollPosition.y += delta;
            }

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // Converts the screen position to the design coordinates that the rects use.
                Vector2 mousePoint = ScreenToDesign(mouse.position.ReadValue());
                float scroll = mouse.scroll.ReadValue().y;
                // Only the wheel's sign counts. Each frame with motion moves 62 units, and
                // scrolling up (positive y) moves the text back toward its start.
                if (activeRect.Contains(mousePoint) && Mathf.Abs(scroll) > 0.01f)
                    storyIntroScrollPosition.y -= Mathf.Sign(scroll) * 62f;

                // A drag starts only inside the viewport. The pointer value records its source: 1
                // for the mouse, 2 for touch, 0 for none.
                if (mouse.leftButton.wasPressedThisFrame && activeRect.Contains(mousePoint))
                {
                    storyIntroDragPointer = 1;
                    storyIntroLastDragPoint = mousePoint;
                }

                if (storyIntroDragPointer == 1 && mouse.leftButton.isPressed)
                {
                    // The content follows the pointer. Dragging 20 units down lowers the scroll by
                    // 20 and reveals earlier text.
                    storyIntroScrollPosition.y -= mousePoint.y - storyIntroLastDragPoint.y;
                    storyIntroLastDragPoint = mousePoint;
                }

                // Releasing ends only a mouse drag, so a touch drag is left running.
                if (storyIntroDragPointer == 1 && mouse.leftButton.wasReleasedThisFrame)
                    storyIntroDragPointer = 0;
            }

            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                // Only the primary touch scrolls; any further fingers are ignored.
                TouchControl touch = touchscreen.primaryTouch;
                Vector2 touchPoint = ScreenToDesign(touch.position.ReadValue());
                if (touch.press.wasPressedThisFrame && activeRect.Contains(touchPoint))
                {
                    storyIntroDragPointer = 2;
                    storyIntroLastDragPoint = touchPoint;
                }

                if (storyIntroDragPointer == 2 && touch.press.isPressed)
                {
                    storyIntroScrollPosition.y -= touchPoint.y - storyIntroLastDragPoint.y;
                    storyIntroLastDragPoint = touchPoint;
                }

                if (storyIntroDragPointer == 2 && touch.press.wasReleasedThisFrame)
                    storyIntroDragPointer = 0;
            }

            // A final clamp keeps the combined input inside 0 to storyIntroMaxScroll.
            ClampStoryIntroScroll();
        }

        /// <summary>
        /// The horizontal offset is pinned to zero. When the text fits the viewport the maximum is
        /// 0, so the vertical offset becomes 0 too.
        /// </summary>
        private void ClampStoryIntroScroll()
        {
            storyIntroScrollPosition.x = 0f;
            storyIntroScrollPosition.y = Mathf.Clamp(storyIntroScrollPosition.y, 0f, storyIntroMaxScroll);
        }

        private void CloseStoryPopup()
        {
            storyPopupOpen = false;
            PlayUi();
        }

        /// <summary>
        /// Continuing from the Alliance commanders introduces the Dominion's.
        /// </summary>
        private void UpdateStoryPopupInput() => UpdateStoryCardsInput(false, StoryPopupCloseRect, () =>
        {
            // CloseStoryPopup plays the UI sound and clears the Alliance roster, then the Dominion
            // roster opens in its place.
            CloseStoryPopup();
            enemyRosterPopupOpen = true;
        });

        /// <summary>
        /// A card opens that commander's biography over the roster; it closes back to the roster.
        /// </summary>
        private void UpdateStoryCardsInput(bool enemy, Rect continueRect, Action proceed)
        {
            // The continue button is tested before the cards.
            if (!TryGetPointerPress(out Vector2 pointerPoint)) return;
            if (continueRect.Contains(pointerPoint))
            {
                proceed();
                return;
            }

            // Card positions come from StoryCommanderCardRect, the same rects both rosters draw
            // with.
            for (int index = 0; index < 6; index++)
            {
                if (!StoryCommanderCardRect(index).Contains(pointerPoint)) continue;
                // Each biography opens at its top, with no drag carried over from the roster.
                storyIntroScrollPosition = Vector2.zero;
                storyIntroDragPointer = 0;
                if (enemy)
                {
                    previewEnemyCommander = index;
                    // A zero pending chapter makes a roster-opened opponent bio close-only, with
                    // no continue button that would open a chapter.
                    pendingEnemyChapter = 0;
                    enemyBioPopupOpen = true;
                }
                else
                {
                    // The bio flag draws over the roster, which stays open underneath.
                    previewStoryCommander = index;
                    commanderBioPopupOpen = true;
                }
                PlayUi();
                return;
            }
        }

        /// <summary>
        /// Cards are spaced 182 units apart and are 164 wide, leaving an 18-unit gap. Index 5
        /// starts at x 1005 and ends at 1169.
        /// </summary>
        private static Rect StoryCommanderCardRect(int index) =>
            new Rect(95f + index * 182f, 192f, 164f, 350f);

        /// <summary>
        /// The FEMALE label's x of 641 equals the left edge of card 3 (95 + 3 × 182), so each label
        /// sits over its group of three cards.
        /// </summary>
        private void DrawStoryPopup()
        {
            GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.82f), 0f, 0f);
            DrawOfficerRosterWindowFrame(StoryPopupPanelRect, new Color32(3, 15, 26, 253));

            Rect title = new Rect(69f, 66f, 1142f, 68f);
            DrawChamferedFrame(title, new Color32(5, 22, 36, 255), new Color32(13, 87, 128, 255), 3f, 11f);
            GUI.Label(title, Localization.T("DIE KOMMANDEURE DER ALLIANZ", "THE ALLIANCE COMMANDERS"), popupTitleStyle);
            GUI.Label(new Rect(391f, 139f, 1060f, 34f), Localization.T("Lerne die Kommandeure der Allianz kennen.", "Meet the commanders of the Alliance."), subtitleStyle);
            GUI.Label(new Rect(95f, 167f, 528f, 28f), Localization.T("MÄNNLICH", "MALE"), popupLabelStyle);
            GUI.Label(new Rect(641f, 167f, 528f, 28f), Localization.T("WEIBLICH", "FEMALE"), popupLabelStyle);

            // Cards 0 to 2 take the male sheet and cards 3 to 5 the female sheet.
            for (int index = 0; index < 6; index++) DrawStoryCommanderCard(index);

            DrawImageActionButton(StoryPopupCloseRect, Localization.T("WEITER", "CONTINUE"));
        }

        private void DrawStoryCommanderCard(int index)
        {
            Rect frame = StoryCommanderCardRect(index);
            if (signalOfficerFrameChrome != null) GUI.DrawTexture(frame, signalOfficerFrameChrome, ScaleMode.StretchToFill, true);
            else DrawSolidRect(frame, new Color32(3, 18, 29, 255));

            Rect artRect = new Rect(frame.x + 19f, frame.y + 36f, frame.width - 36f, 222f);
            // Each sheet holds three concept images side by side. Indices below 3 pick the male
            // sheet, and index % 3 picks the column.
            Texture2D sheet = index < 3 ? commanderMaleConcepts : commanderFemaleConcepts;
            int columnIndex = index % 3;
            if (sheet != null)
            {
                // Texture coordinates select one third of the sheet. Column 2, for example, spans
                // u from 0.667 to 1.
                Rect coords = new Rect(columnIndex / 3f, 0f, 1f / 3f, 1f);
                // The aspect ratio is that of one column: a 1536×768 sheet gives 512 / 768 ≈
                // 0.667.
                float sourceAspect = sheet.width / 3f / sheet.height;
                GUI.DrawTextureWithTexCoords(AspectFitRect(new Rect(artRect.x + 2f, artRect.y + 2f, artRect.width - 4f, artRect.height - 4f), sourceAspect), sheet, coords, true);
            }
            // The name style is copied from popupChoiceStyle so that changing its size and colour
            // leaves the shared style untouched.
            GUIStyle nameStyle = new GUIStyle(popupChoiceStyle) { fontSize = 16 };
            nameStyle.normal.textColor = new Color32(255, 238, 188, 255);
            GUI.Label(new Rect(frame.x + 12f, frame.yMax - 75f, frame.width - 24f, 42f), CharacterName(false, index), nameStyle);
        }

        /// <summary>
        /// Letterboxes the source aspect ratio into the bounds and centres it. For 124×218 bounds
        /// and aspect 0.667, the height becomes 124 / 0.667 ≈ 186, offset (218 − 186) / 2 = 16 from
        /// the top.
        /// </summary>
        private static Rect AspectFitRect(Rect bounds, float sourceAspect)
        {
            // A non-positive aspect returns the bounds unchanged rather than dividing by it.
            if (sourceAspect <= 0f) return bounds;
            float boundsAspect = bounds.width / bounds.height;
            // A wider bounds box keeps the full height and narrows the width; a taller one keeps
            // the width and shortens the height.
            if (boundsAspect > sourceAspect)
            {
                float width = bounds.height * sourceAspect;
                return new Rect(bounds.x + (bounds.width - width) * 0.5f, bounds.y, width, bounds.height);
            }
            float height = bounds.width / sourceAspect;
            return new Rect(bounds.x, bounds.y + (bounds.height - height) * 0.5f, bounds.width, height);
        }
        /// <summary>
        /// Resetting the preview index to -1 means no commander is selected.
        /// </summary>
        private void CloseCommanderBioPopup()
        {
            commanderBioPopupOpen = false;
            previewStoryCommander = -1;
            profileOpenedFromBoard = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// Passing the character switches DrawStoryDocument to the portrait layout and the bio
        /// viewport.
        /// </summary>
        private void DrawCommanderBioPopup() => DrawStoryDocument(Localization.T("KOMMANDEUR", "COMMANDER"),
            CharacterProfile(false, previewStoryCommander, Localization.Current), null, CharacterAt(false, previewStoryCommander));
        /// <summary>
        /// A close-only layout, matching the null confirm label used in the draw.
        /// </summary>
        private void UpdateCommanderBioPopupInput() => UpdateLaterChapterPopupInput(CloseCommanderBioPopup, null);

        /// <summary>
        /// Shares the Alliance roster's layout but uses a slightly darker dim and the red palette.
        /// </summary>
        private void DrawEnemyRosterPopup()
        {
            GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.84f), 0f, 0f);
            DrawOfficerRosterWindowFrame(StoryPopupPanelRect, new Color32(18, 8, 12, 253));

            Rect title = new Rect(69f, 66f, 1142f, 68f);
            DrawChamferedFrame(title, new Color32(29, 12, 14, 255), new Color32(151, 42, 34, 255), 3f, 11f);
            GUI.Label(title, Localization.T("DEINE FEINDE", "YOUR ENEMIES"),
                popupTitleStyle);
            GUI.Label(new Rect(391f, 139f, 1060f, 34f),
                Localization.T("Lerne die Kommandeure des Dominion kennen.", "Meet the commanders of the Dominion."),
                subtitleStyle);
            GUI.Label(new Rect(95f, 167f, 528f, 28f), Localization.T("MÄNNLICH", "MALE"), popupLabelStyle);
            GUI.Label(new Rect(641f, 167f, 528f, 28f), Localization.T("WEIBLICH", "FEMALE"), popupLabelStyle);

            for (int index = 0; index < 6; index++) DrawEnemyRosterCard(index);
            // The continue button uses ChapterOneCloseRect, the same rect
            // UpdateEnemyRosterPopupInput tests.
            DrawImageActionButton(ChapterOneCloseRect, Localization.T("WEITER", "CONTINUE"));
        }

        private void DrawEnemyRosterCard(int index)
        {
            Rect frame = StoryCommanderCardRect(index);
            if (signalOfficerFrameChrome != null) GUI.DrawTexture(frame, signalOfficerFrameChrome, ScaleMode.StretchToFill, true);
            else DrawSolidRect(frame, new Color32(17, 6, 12, 255));

            Rect artRect = new Rect(frame.x + 19f, frame.y + 36f, frame.width - 36f,
                222f);
            // Sex and column come from StoryEnemyCatalog instead of index arithmetic, so enemy
            // card order need not follow the sheets.
            Texture2D sheet = StoryEnemyCatalog.IsMale(index) ? enemyMaleConcepts : enemyFemaleConcepts;
            if (sheet != null)
            {
                int columnIndex = StoryEnemyCatalog.SheetIndex(index);
                Rect coords = new Rect(columnIndex / 3f, 0f, 1f / 3f, 1f);
                float sourceAspect = sheet.width / 3f / sheet.height;
                GUI.DrawTextureWithTexCoords(AspectFitRect(new Rect(artRect.x + 2f, artRect.y + 2f,
                    artRect.width - 4f, artRect.height - 4f), sourceAspect), sheet, coords, true);
            }

            // The smaller, wrapping font lets longer opponent names fit the 42-unit label area.
            GUIStyle nameStyle = new GUIStyle(popupChoiceStyle)
            {
                fontSize = 12,
                wordWrap = true
            };
            nameStyle.normal.textColor = new Color32(255, 220, 198, 255);
            GUI.Label(new Rect(frame.x + 12f, frame.yMax - 75f, frame.width - 24f, 42f),
                CharacterName(true, index), nameStyle);
        }

        private void CloseEnemyRosterPopup()
        {
            enemyRosterPopupOpen = false;
            previewEnemyCommander = -1;
            pendingEnemyChapter = 0;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// Continuing from the Dominion roster just closes it.
        /// </summary>
        private void UpdateEnemyRosterPopupInput() => UpdateStoryCardsInput(true, ChapterOneCloseRect, CloseEnemyRosterPopup);

        /// <summary>
        /// Returns true when the opponent's biography was opened, and the caller must then skip the
        /// chapter document. A negative catalog index means the chapter has no opponent, so the
        /// chapter opens directly.
        /// </summary>
        private bool TryOpenEnemyIntroduction(int chapter)
        {
            int enemyIndex = StoryEnemyCatalog.ChapterOpponent(chapter);
            if (enemyIndex < 0) return false;
            // This key format must match the one in ConfirmEnemyIntroduction. It is keyed by
            // opponent, not chapter, so an opponent introduced once is skipped for any later
            // chapter.
            string introducedKey = $"ArchBattle.StoryEnemyIntroduced.{enemyIndex}";
            if (PlayerPrefs.GetInt(introducedKey, 0) == 1)
            {
                // Even when the introduction is skipped, the opponent is still made the active
                // enemy.
                StoryEnemyCatalog.SetActiveEnemy(enemyIndex);
                return false;
            }
            previewEnemyCommander = enemyIndex;
            pendingEnemyChapter = chapter;
            storyIntroScrollPosition = Vector2.zero;
            storyIntroDragPointer = 0;
            enemyBioPopupOpen = true;
            PlayUi();
            return true;
        }

        /// <summary>
        /// Closing without confirming leaves the opponent unmarked, so the biography shows again
        /// the next time that chapter opens.
        /// </summary>
        private void CloseEnemyBioPopup()
        {
            enemyBioPopupOpen = false;
            previewEnemyCommander = -1;
            pendingEnemyChapter = 0;
            profileOpenedFromBoard = false;
            storyIntroDragPointer = 0;
            PlayUi();
        }

        /// <summary>
        /// Introducing a chapter's opponent, the biography continues to the chapter; otherwise it
        /// only closes.
        /// </summary>
        private void DrawEnemyBioPopup() => DrawStoryDocument(Localization.T("GEGNER", "OPPONENT"),
            CharacterProfile(true, previewEnemyCommander, Localization.Current),
            pendingEnemyChapter > 0 ? Localization.T("WEITER", "CONTINUE") : null, CharacterAt(true, previewEnemyCommander));
        /// <summary>
        /// The confirm action is present exactly when the draw shows the continue label, keeping
        /// the button layout and hit areas in step.
        /// </summary>
        private void UpdateEnemyBioPopupInput() => UpdateLaterChapterPopupInput(CloseEnemyBioPopup, pendingEnemyChapter > 0 ? ConfirmEnemyIntroduction : null);

        /// <summary>
        /// Ignores the call unless an opponent is previewed and a chapter is pending.
        /// </summary>
        private void ConfirmEnemyIntroduction()
        {
            if (previewEnemyCommander < 0 || pendingEnemyChapter < 1) return;
            string introducedKey = $"ArchBattle.StoryEnemyIntroduced.{previewEnemyCommander}";
            PlayerPrefs.SetInt(introducedKey, 1);
            StoryEnemyCatalog.SetActiveEnemy(previewEnemyCommander);
            // The chapter is captured before the pending state is cleared, then handed to
            // OpenChapterDocument.
            int chapter = pendingEnemyChapter;
            enemyBioPopupOpen = false;
            profileOpenedFromBoard = false;
            previewEnemyCommander = -1;
            pendingEnemyChapter = 0;
            OpenChapterDocument(chapter);
        }

        /// <summary>
        /// Shows the draft sound settings: three on/off pairs and two volume sliders. Every control
        /// is placed by a named rect field, so hit-testing must use the same fields.
        /// </summary>
        private void DrawSoundPopup()
        {
            GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.72f), 0f, 0f);
            DrawSignalWindowFrame(SoundPopupPanelRect, new Color32(3, 15, 26, 252));
            Rect title = new Rect(394f, 109f, 492f, 70f);
            DrawChamferedFrame(title, new Color32(5, 22, 36, 255), new Color32(13, 87, 128, 255), 3f, 11f);
            GUI.Label(title, Localization.T("SOUND-EINSTELLUNGEN", "SOUND SETTINGS"), popupTitleStyle);

            GUI.Label(new Rect(418f, 202f, 204f, 48f), Localization.T("MUSIK", "MUSIC"), popupLabelStyle);
            DrawSoundToggle(SoundMusicOnRect, SoundMusicOffRect, draftMusicOn);
            GUI.Label(new Rect(418f, 262f, 204f, 48f), Localization.T("SOUNDEFFEKTE", "SOUND EFFECTS"), popupLabelStyle);
            DrawSoundToggle(SoundSfxOnRect, SoundSfxOffRect, draftSfxOn);
            GUI.Label(new Rect(418f, 322f, 204f, 48f), Localization.T("SPRACHE", "SPEECH"), popupLabelStyle);
            DrawSoundToggle(SoundSpeechOnRect, SoundSpeechOffRect, draftSpeechOn);
            GUI.Label(new Rect(418f, 378f, 420f, 34f), Localization.T("MUSIK-LAUTSTÄRKE", "MUSIC VOLUME"), popupLabelStyle);
            DrawSoundSlider(SoundMusicSliderRect, draftMusicVolume);
            GUI.Label(new Rect(418f, 448f, 420f, 34f), Localization.T("SFX-LAUTSTÄRKE", "SFX VOLUME"), popupLabelStyle);
            DrawSoundSlider(SoundSfxSliderRect, draftSfxVolume);

            DrawImageActionButton(SoundApplyRect, Localization.T("ÜBERNEHMEN", "APPLY"));
            DrawImageActionButton(SoundCloseRect, Localization.T("SCHLIESSEN", "CLOSE"));
        }

        private void DrawSoundToggle(Rect onRect, Rect offRect, bool enabled)
        {
            // Both choices are drawn every frame, and only the active one gets an underline: cyan
            // under ON, orange under OFF.
            DrawSoundChoice(onRect, Localization.T("AN", "ON"), enabled, Cyan);
            DrawSoundChoice(offRect, Localization.T("AUS", "OFF"), !enabled, Orange);
        }

        private void DrawSoundChoice(Rect rect, string text, bool selected, Color accent)
        {
            // The click result is discarded, so this only draws; presses are handled by hit-tests
            // against the same rects.
            GUI.Button(rect, text, GetPvpPopupButtonStyle());
            // The underline is 2 units tall, 5 units above the bottom, inset 19 units from the
            // left and 36 narrower than the button.
            if (selected) DrawSolidRect(new Rect(rect.x + 19f, rect.yMax - 5f, rect.width - 36f, 2f), accent);
        }

        private void DrawSoundActionButton(Rect rect, string text)
        {
            DrawChamferedFrame(rect, new Color32(6, 27, 42, 255), new Color32(24, 112, 157, 255), 3f, 10f);
            GUI.Label(rect, text, popupActionStyle);
        }

        /// <summary>
        /// Draws only. The return value is discarded, and the Update methods react to clicks
        /// through TryGetPointerPress hit-tests against the same rect.
        /// </summary>
        private void DrawImageActionButton(Rect rect, string text) => GUI.Button(rect, text, GetPvpPopupButtonStyle());
    }
}
