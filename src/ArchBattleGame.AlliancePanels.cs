/*
 * Draws the alliance screens of the game's immediate-mode GUI and runs the asynchronous alliance
 * requests behind them. The side panel in DrawAllianceCreationPanel picks one view per frame from
 * the view flags and the player's membership: invitations, members, applications or the
 * create/edit form. The description and details popups draw as full-screen overlays. Validation
 * helpers feed the form's status line and decide whether its save button is enabled. The async
 * methods set busy flags (allianceLoading, allianceCreating, allianceOperationBusy) that the
 * drawing code reads to disable controls, and the details and history loads use generation
 * counters so that a late response cannot overwrite a newer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Draws the alliance side panel for the current frame. With no alliance it shows the
        /// founding form with setup and description tabs. For a leader the same form edits the
        /// existing alliance and moves up 60 units. For a plain member the form is drawn disabled
        /// under a title. The invitations, members and applications views take over the panel and
        /// return early, so only one view is drawn per frame.
        /// </summary>
        private void DrawAllianceCreationPanel()
        {
            bool leader = IsPlayerAllianceLeader;
            bool createNew = playerAlliance == null;
            DrawChamferedFrame(new Rect(926f, 202f, 258f, 442f), new Color32(2, 16, 27, 255), new Color32(24, 91, 139, 255), 1f, 6f);
            // Saved so that every branch and sub-view can restore GUI.enabled, because the form
            // changes it several times while drawing.
            bool previousEnabled = GUI.enabled;
            if (createNew)
            {
                GUIStyle smallTabStyle = new GUIStyle(difficultyButtonStyle) { fontSize = 10 };
                GUIStyle compact = new GUIStyle(difficultySelectedStyle) { fontSize = 10 };
                // The results of the tab buttons are not read here, so they only show which tab is
                // active. Setup counts as active when none of the members, applications or
                // description views is open.
                GUI.Button(AllianceSettingsTabRect, Localization.T("DATEN", "SETUP"), !allianceMembersView && !allianceApplicationsView && !allianceDescriptionPopupOpen ? compact : smallTabStyle);
                GUI.Button(AllianceDescriptionTabRect, Localization.T("BESCHREIBUNG", "DESCRIPTION"), allianceDescriptionPopupOpen ? compact : smallTabStyle);
            }
            else if (!leader)
            {
                GUIStyle profileTitleStyle = new GUIStyle(popupTitleStyle) { fontSize = 20, wordWrap = false };
                GUI.Label(new Rect(939f, 208f, 235f, 34f), allianceInvitationsView && createNew ? Localization.T("EINLADUNGEN", "INVITATIONS") : allianceMembersView && playerAlliance != null ? Localization.T("MITGLIEDER", "MEMBERS") : Localization.T("ALLIANZ GRÜNDEN", "FOUND ALLIANCE"), profileTitleStyle);
            }
            // The order of these checks sets priority. Invitations apply only without an alliance,
            // members only with one, and applications only for a leader. Each sub-view gets
            // previousEnabled so it starts from the caller's enabled state.
            if (allianceInvitationsView && createNew)
            {
                DrawAllianceInvitations(previousEnabled);
                return;
            }
            if (allianceMembersView && playerAlliance != null)
            {
                DrawAllianceMembers(previousEnabled);
                return;
            }
            if (leader && allianceApplicationsView)
            {
                DrawAllianceApplications(previousEnabled);
                return;
            }
            // Fields are editable only when founding or when the player leads the alliance, and
            // not while an alliance operation is running. A plain member therefore sees the
            // current values greyed out.
            GUI.enabled = previousEnabled && (createNew || leader) && !allianceOperationBusy;
            // A leader has no title row, so every form row moves up by 60. For example, the name
            // label goes from y 280 to 220 and the status line from 596 to 536.
            float managementYOffset = leader ? -60f : 0f;
            GUI.Label(new Rect(940f, 280f + managementYOffset, 220f, 18f), Localization.T("Allianzname", "Alliance name"), rankingHeaderStyle);
            // SetNextControlName must come directly before the TextField so that FocusControl
            // below can find the field by this name. The field caps input at 30 characters.
            GUI.SetNextControlName("AllianceName");
            allianceCreateName = GUI.TextField(AlliancePanelContentRect(AllianceNameRect), allianceCreateName ?? string.Empty, 30, rankingInputStyle);
            // This is a one-shot focus request: the flag is cleared after the first draw so that
            // focus is not forced back on every frame.
            if (focusAllianceName)
            {
                GUI.FocusControl("AllianceName");
                focusAllianceName = false;
            }
            GUI.Label(new Rect(940f, 331f + managementYOffset, 220f, 18f), Localization.T("Allianz-Tag (2–5)", "Alliance tag (2–5)"), rankingHeaderStyle);
            GUI.SetNextControlName("AllianceTag");
            // The tag is sanitized on every frame as it is typed, and the field caps it at 5
            // characters. The validators then require at least 2.
            allianceCreateTag = SanitizeAllianceTag(GUI.TextField(AlliancePanelContentRect(AllianceTagRect), allianceCreateTag ?? string.Empty, 5, rankingInputStyle));
            if (focusAllianceTag)
            {
                GUI.FocusControl("AllianceTag");
                focusAllianceTag = false;
            }
            // This re-applies the same enabled rule as for the text fields before the faction,
            // emblem and recruitment rows.
            GUI.enabled = previousEnabled && (createNew || leader) && !allianceOperationBusy;
            GUI.Label(new Rect(940f, 381f + managementYOffset, 220f, 18f), Localization.T("Fraktion wählen", "Choose faction"), rankingHeaderStyle);
            GUIStyle factionButtonStyle = new GUIStyle(difficultyButtonStyle) { fontSize = 16 };
            GUIStyle selectedFactionButtonStyle = new GUIStyle(difficultySelectedStyle) { fontSize = 16 };
            // Faction index 0 draws as HELION and 1 as DOMINION. A negative allianceCreateFaction
            // means no faction is chosen, so neither button is highlighted.
            GUI.Button(AlliancePanelContentRect(AllianceFactionChoiceRect(0)), "HELION", allianceCreateFaction == 0 ? selectedFactionButtonStyle : factionButtonStyle);
            GUI.Button(AlliancePanelContentRect(AllianceFactionChoiceRect(1)), "DOMINION", allianceCreateFaction == 1 ? selectedFactionButtonStyle : factionButtonStyle);
            GUI.Label(new Rect(940f, 433f + managementYOffset, 220f, 18f), Localization.T("Emblem wählen", "Choose emblem"), rankingHeaderStyle);
            if (allianceCreateFaction < 0)
            {
                GUI.Label(new Rect(940f, 459f + managementYOffset, 220f, 28f), Localization.T("Zuerst Fraktion wählen", "Choose a faction first"), rankingMutedStyle);
            }

            // The loop condition also tests the faction. With a negative faction no emblem buttons
            // are drawn, and only the hint above appears.
            for (int emblemIndex = 0; allianceCreateFaction >= 0 && emblemIndex < AllianceEmblemCount; emblemIndex++)
            {
                string emblemId = AllianceEmblemId(allianceCreateFaction, emblemIndex);
                Texture2D emblemTexture = AllianceEmblemTexture(emblemId);
                // Without a loaded texture the button falls back to a 1-based number, so
                // emblemIndex 2 shows "3". With a texture, the emblem id becomes the content's
                // tooltip.
                GUIContent content = emblemTexture != null ? new GUIContent(emblemTexture, emblemId) : new GUIContent((emblemIndex + 1).ToString());
                GUI.Button(AlliancePanelContentRect(AllianceEmblemRect(emblemIndex)), content, emblemIndex == allianceCreateEmblem ? difficultySelectedStyle : difficultyButtonStyle);
            }
            GUI.Label(new Rect(940f, 516f + managementYOffset, 220f, 18f), Localization.T("Rekrutierung", "Recruitment"), rankingHeaderStyle);
            GUIStyle recruitmentStyle = new GUIStyle(difficultyButtonStyle) { fontSize = 12 };
            GUIStyle selectedRecruitmentStyle = new GUIStyle(difficultySelectedStyle) { fontSize = 12 };
            for (int recruitmentIndex = 0; recruitmentIndex < 3; recruitmentIndex++)
            {
                // The three buttons come from casting the indices 0, 1 and 2 to
                // AllianceRecruitmentStatus, so their order follows the enum's first three values.
                AllianceRecruitmentStatus recruitmentStatus = (AllianceRecruitmentStatus)recruitmentIndex;
                GUI.Button(AlliancePanelContentRect(AllianceRecruitmentRect(recruitmentIndex)), AllianceRecruitmentChoiceName(recruitmentStatus), allianceCreateRecruitment == recruitmentStatus ? selectedRecruitmentStyle : recruitmentStyle);
            }
            GUI.Label(new Rect(940f, 568f + managementYOffset, 95f, 24f), Localization.T("Bots erlauben", "Allow bots"), rankingHeaderStyle);
            GUI.Button(AlliancePanelContentRect(AllianceAllowBotsRect), allianceAllowBots ? Localization.T("JA", "YES") : Localization.T("NEIN", "NO"), allianceAllowBots ? difficultySelectedStyle : difficultyButtonStyle);
            // The minus and plus buttons are enabled only while bots are allowed, on top of the
            // form's own enabled rule. GUI.enabled is restored right after them.
            GUI.enabled = GUI.enabled && allianceAllowBots;
            GUI.Button(AlliancePanelContentRect(AllianceBotLimitMinusRect), "−", difficultyButtonStyle);
            GUI.Label(new Rect(1121f, 568f + managementYOffset, 26f, 23f), allianceMaxBots.ToString(), rankingHeaderStyle);
            GUI.Button(AlliancePanelContentRect(AllianceBotLimitPlusRect), "+", difficultyButtonStyle);
            GUI.enabled = previousEnabled;
            // This runs the validation for the current mode: founding checks for a non-leader, and
            // change and cooldown checks for a leader. An empty result means the form is valid.
            string error = AlliancePanelError();
            GUIStyle statusStyle = new GUIStyle(rankingMutedStyle) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            // The status is green only when neither the validation result nor the last service
            // error holds text. Otherwise it is MenuRed, even while a busy message is shown.
            statusStyle.normal.textColor = string.IsNullOrEmpty(error) && string.IsNullOrEmpty(allianceError)
                ? new Color32(100, 225, 150, 255)
                : MenuRed;
            // The status text follows a fixed priority: founding in progress, then an update
            // running, then loading, then the last service error, then the ready or save prompt
            // when validation passed, and last the validation message itself.
            string status = allianceCreating
                ? Localization.T("Allianz wird gegründet …", "Founding alliance …")
                : allianceOperationBusy
                    ? Localization.T("Allianz wird aktualisiert …", "Updating alliance …")
                    : allianceLoading
                        ? Localization.T("Allianzen werden geladen …", "Loading alliances …")
                        : !string.IsNullOrEmpty(allianceError)
                            ? allianceError
                            : string.IsNullOrEmpty(error)
                                ? leader ? Localization.T("Änderungen bitte speichern", "Please save your changes") : Localization.T("Bereit zur Gründung", "Ready to found")
                        : error;
            GUI.Label(new Rect(940f, 596f + managementYOffset, 230f, 26f), status, statusStyle);
            bool canApply = createNew || leader;
            // The save button needs the player to be founding or leading, a valid form, and no
            // running load, creation or operation. For a non-leader member canApply is false, so
            // the button stays disabled.
            bool allowCreate = canApply && string.IsNullOrEmpty(error) && !allianceLoading && !allianceCreating && !allianceOperationBusy;
            GUI.enabled = allowCreate;
            GUI.Button(AlliancePanelContentRect(AllianceCreateRect), leader ? Localization.T("ALLIANZ SPEICHERN", "SAVE ALLIANCE") : Localization.T("ALLIANZ GRÜNDEN", "FOUND ALLIANCE"), difficultySelectedStyle);
            GUI.enabled = previousEnabled;
        }

        /// <summary>
        /// Draws the modal profile editor for the alliance description and the message to all, over
        /// a darkened screen. Both drafts are bound to 200-character text areas with live counters.
        /// The cancel and apply buttons are only drawn here; their results are not read.
        /// </summary>
        private void DrawAllianceDescriptionPopup()
        {
            // The translucent full-screen rect dims everything behind the popup.
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.72f));
            DrawSignalWindowFrame(AllianceDescriptionPopupRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(400f, 140f, 480f, 34f), Localization.T("ALLIANZPROFIL", "ALLIANCE PROFILE"), popupTitleStyle);
            GUI.Label(new Rect(400f, 174f, 480f, 22f), Localization.T("BESCHREIBUNG", "DESCRIPTION"), rankingHeaderStyle);
            GUI.SetNextControlName("AllianceDescription");
            // TextArea returns a non-null string, so the Length read for the counter below works
            // even when the draft started as null.
            allianceDescriptionDraft = GUI.TextArea(AllianceDescriptionTextRect, allianceDescriptionDraft ?? string.Empty, 200, rankingInputStyle);
            if (focusAllianceDescription)
            {
                GUI.FocusControl("AllianceDescription");
                focusAllianceDescription = false;
            }
            // The counter shows the draft length against the same 200 limit the text area
            // enforces, for example "57 / 200".
            GUI.Label(new Rect(788f, 312f, 92f, 20f), string.Format("{0} / {1}", allianceDescriptionDraft.Length, 200), rankingMutedStyle);
            GUI.Label(new Rect(400f, 348f, 480f, 22f), Localization.T("NACHRICHT AN ALLE / HEUTIGES ZIEL", "MESSAGE TO ALL / TODAY'S GOAL"), rankingHeaderStyle);
            GUI.SetNextControlName("AllianceMessageToAll");
            allianceMessageToAllDraft = GUI.TextArea(AllianceMessageToAllTextRect, allianceMessageToAllDraft ?? string.Empty, 200, rankingInputStyle);
            // This is the same one-shot focus request as for the description field, cleared after
            // use.
            if (focusAllianceMessageToAll)
            {
                GUI.FocusControl("AllianceMessageToAll");
                focusAllianceMessageToAll = false;
            }
            GUI.Label(new Rect(788f, 476f, 92f, 20f), string.Format("{0} / {1}", allianceMessageToAllDraft.Length, 200), rankingMutedStyle);
            GUI.Button(AllianceDescriptionCancelRect, Localization.T("ABBRECHEN", "CANCEL"), difficultyButtonStyle);
            GUI.Button(AllianceDescriptionApplyRect, Localization.T("ÜBERNEHMEN", "APPLY"), difficultySelectedStyle);
        }

        /// <summary>
        /// Draws the details popup for allianceDetails, the alliance set by OpenAllianceDetails.
        /// With no data it shows only the close button and allianceDetailsError. Otherwise it shows
        /// the emblem, identity, counts, recruitment state, description, the member list and a join
        /// or apply button.
        /// </summary>
        private void DrawAllianceDetailsPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.72f));
            DrawSignalWindowFrame(AllianceDetailsPopupRect, new Color32(3, 15, 26, 252));
            GUI.Button(AllianceDetailsCloseRect, "×", buttonStyle);
            AllianceData alliance = allianceDetails;
            // allianceDetails becomes null when the load finds the alliance gone, so this branch
            // shows that message instead of any details.
            if (alliance == null)
            {
                GUI.Label(new Rect(235f, 300f, 810f, 42f), allianceDetailsError, popupChoiceStyle);
                return;
            }
            Texture2D emblem = AllianceEmblemTexture(alliance.EmblemId);
            // When the emblem texture is missing, a text label built from the emblem id is drawn
            // in its place.
            if (emblem != null) GUI.DrawTexture(new Rect(235f, 100f, 90f, 90f), emblem, ScaleMode.ScaleToFit, true);
            else GUI.Label(new Rect(235f, 100f, 90f, 90f), AllianceEmblemLabel(alliance.EmblemId), popupTitleStyle);
            GUI.Label(new Rect(345f, 96f, 650f, 44f), "[" + alliance.Tag + "] " + alliance.Name, popupTitleStyle);
            GUI.Label(new Rect(345f, 140f, 650f, 26f), AllianceFactionName(alliance.Faction) + " · Leader: " + alliance.LeaderName, rankingMutedStyle);
            // The bot limit is appended only for alliances that allow bots. For example, an
            // alliance with 12 of 30 members reads "Members 12/30", then the power, then " · Bots
            // up to 5" if bots are allowed with a limit of 5.
            GUI.Label(
                new Rect(345f, 166f, 650f, 26f),
                Localization.T("Mitglieder ", "Members ") + alliance.MemberCount + "/" + alliance.MaxMembers
                    + Localization.T(" · Macht ", " · Power ") + FormatAlliancePower(alliance.Power)
                    + (alliance.AllowBots ? Localization.T(" · Bots bis ", " · Bots up to ") + alliance.MaxBots : string.Empty),
                rankingRowStyle);
            GUIStyle statusStyle = new GUIStyle(rankingHeaderStyle);
            statusStyle.normal.textColor = AllianceStatusColor(alliance.RecruitmentStatus);
            GUI.Label(new Rect(345f, 192f, 300f, 26f), Localization.T("Rekrutierung: ", "Recruitment: ") + AllianceStatusName(alliance.RecruitmentStatus), statusStyle);
            GUIStyle textStyle = new GUIStyle(rankingRowStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            GUI.Label(new Rect(235f, 226f, 300f, 22f), Localization.T("BESCHREIBUNG", "DESCRIPTION"), rankingHeaderStyle);
            GUI.Label(new Rect(235f, 250f, 810f, 56f), string.IsNullOrWhiteSpace(alliance.Description) ? "—" : alliance.Description, textStyle);
            // The message to all is for the members only.
            if (playerAlliance != null && playerAlliance.AllianceId == alliance.AllianceId && !string.IsNullOrWhiteSpace(alliance.MessageToAll))
            {
                GUI.Label(new Rect(235f, 310f, 400f, 22f), Localization.T("NACHRICHT AN ALLE", "MESSAGE TO ALL"), rankingHeaderStyle);
                GUI.Label(new Rect(235f, 332f, 810f, 24f), alliance.MessageToAll, textStyle);
            }
            GUI.Label(new Rect(235f, 358f, 300f, 22f), Localization.T("MITGLIEDER", "MEMBERS"), rankingHeaderStyle);
            // While loading this shows an ellipsis. Once loaded with no members it shows
            // allianceDetailsError, which may be empty.
            if (allianceDetailsLoading || allianceDetailMembers.Count == 0)
            {
                GUI.Label(new Rect(235f, 400f, 810f, 42f), allianceDetailsLoading ? "…" : allianceDetailsError, popupChoiceStyle);
            }
            else
            {
                // Member rows are 32 high, the step the input handler uses for a click.
                Rect listRect = AllianceDetailsMemberListRect;
                // The content height is at least the visible height, and otherwise 32 per member,
                // so 20 members give 640. The width leaves 18 for the vertical scrollbar, which is
                // always shown.
                allianceDetailMemberScroll = GUI.BeginScrollView(listRect, allianceDetailMemberScroll, new Rect(0f, 0f, listRect.width - 18f, Mathf.Max(listRect.height, allianceDetailMembers.Count * 32f)), false, true);
                for (int index = 0; index < allianceDetailMembers.Count; index++)
                {
                    AllianceMemberData member = allianceDetailMembers[index];
                    float y = index * 32f;
                    GUI.Label(new Rect(8f, y + 3f, 420f, 26f), member.PlayerName + (member.IsBot ? "  [BOT]" : "  ›"), rankingRowStyle);
                    GUI.Label(new Rect(440f, y + 3f, 160f, 26f), AllianceMemberRoleName(member.Role), rankingMutedStyle);
                    GUI.Label(new Rect(610f, y + 3f, 160f, 26f), FormatAlliancePower(member.Power), rankingRowStyle);
                }
                GUI.EndScrollView();
            }
            bool previousEnabled = GUI.enabled;
            // The action button is enabled by CanJoinOrApplyToAlliance, while its label comes from
            // AllianceDetailsActionLabel. GUI.enabled is restored afterwards.
            GUI.enabled = CanJoinOrApplyToAlliance(alliance);
            GUI.Button(AllianceDetailsActionRect, AllianceDetailsActionLabel(alliance), difficultySelectedStyle);
            GUI.enabled = previousEnabled;
            if (!string.IsNullOrEmpty(allianceError))
            {
                GUI.Label(new Rect(235f, 600f, 560f, 30f), allianceError, rankingMutedStyle);
            }
        }

        /// <summary>
        /// Picks the details button label by checks in order: membership first, then capacity, then
        /// recruitment mode. An open-recruiting alliance at 30/30 therefore reads FULL. An
        /// Application-mode alliance reads APPLIED once the data source holds a pending application
        /// to it.
        /// </summary>
        private string AllianceDetailsActionLabel(AllianceData alliance)
        {
            if (playerAlliance != null)
            {
                return playerAlliance.AllianceId == alliance.AllianceId
                    ? Localization.T("MITGLIED", "MEMBER")
                    : Localization.T("BEREITS MITGLIED", "ALREADY MEMBER");
            }
            // The >= comparison also covers a member count above the maximum.
            if (alliance.MemberCount >= alliance.MaxMembers)
            {
                return Localization.T("VOLL", "FULL");
            }
            if (alliance.RecruitmentStatus == AllianceRecruitmentStatus.Closed)
            {
                return Localization.T("PRIVAT", "PRIVATE");
            }
            if (alliance.RecruitmentStatus == AllianceRecruitmentStatus.Application)
            {
                return allianceDataSource.HasPendingApplication(alliance.AllianceId)
                    ? Localization.T("BEWORBEN", "APPLIED")
                    : Localization.T("BEWERBEN", "APPLY");
            }
            return Localization.T("BEITRETEN", "JOIN");
        }

        /// <summary>
        /// Lists pending invitations for a player without an alliance, one 42-unit row per
        /// invitation with accept and decline buttons. The scroll position is shared with the
        /// applications and members views through allianceApplicationScroll.
        /// </summary>
        private void DrawAllianceInvitations(bool panelEnabled)
        {
            IReadOnlyList<AllianceInvitationData> invitations = allianceDataSource.GetInvitations();
            GUI.enabled = panelEnabled;
            GUI.Label(AlliancePanelContentRect(new Rect(940f, 282f, 220f, 20f)), Localization.T("OFFENE EINLADUNGEN", "OPEN INVITATIONS"), rankingHeaderStyle);
            if (invitations.Count == 0)
            {
                GUI.Label(AlliancePanelContentRect(new Rect(940f, 310f, 220f, 40f)), Localization.T("Keine offenen Einladungen.", "No open invitations."), rankingMutedStyle);
            }
            else
            {
                Rect listRect = AlliancePanelContentRect(AllianceApplicationListRect);
                // The height is at least the list height minus 2, or else 42 per entry. For
                // example, 3 invitations give 126, so there is no scrolling until the rows outgrow
                // the list.
                float contentHeight = Mathf.Max(listRect.height - 2f, invitations.Count * 42f);
                allianceApplicationScroll = GUI.BeginScrollView(listRect, allianceApplicationScroll, new Rect(0f, 0f, listRect.width - 18f, contentHeight), false, true);
                GUIStyle allianceStyle = new GUIStyle(rankingRowStyle) { fontSize = 11 };
                GUIStyle dateStyle = new GUIStyle(rankingMutedStyle) { fontSize = 10 };
                for (int i = 0; i < invitations.Count; i++)
                {
                    AllianceInvitationData invitation = invitations[i];
                    float y = i * 42f;
                    GUI.Label(new Rect(4f, y + 2f, 138f, 20f), invitation.AllianceName, allianceStyle);
                    // An unset CreatedAt prints nothing, rather than the default date.
                    GUI.Label(new Rect(4f, y + 20f, 138f, 18f), invitation.CreatedAt == default ? string.Empty : invitation.CreatedAt.ToString("yyyy-MM-dd"), dateStyle);
                    bool wasEnabled = GUI.enabled;
                    // Row buttons are disabled while an alliance operation runs. The previous
                    // state is put back before the divider is drawn.
                    GUI.enabled = panelEnabled && !allianceOperationBusy;
                    GUI.Button(new Rect(144f, y + 5f, 31f, 30f), "✓", difficultySelectedStyle);
                    GUI.Button(new Rect(179f, y + 5f, 31f, 30f), "×", difficultyButtonStyle);
                    GUI.enabled = wasEnabled;
                    DrawSolidRect(new Rect(2f, y + 40f, 208f, 1f), new Color(0.2f, 0.55f, 0.7f, 0.18f));
                }
                GUI.EndScrollView();
            }
            if (!string.IsNullOrEmpty(allianceError))
            {
                GUI.Label(AlliancePanelContentRect(new Rect(940f, 560f, 230f, 26f)), allianceError, rankingMutedStyle);
            }
        }

        /// <summary>
        /// Lists open applications for the leader, using the same 42-unit row layout as the
        /// invitations view, with name, bot tag, power and accept or reject buttons. On an empty
        /// list it draws the hint and any service error, then returns before opening a scroll view,
        /// so BeginScrollView and EndScrollView stay paired.
        /// </summary>
        private void DrawAllianceApplications(bool panelEnabled)
        {
            IReadOnlyList<AllianceApplicationData> applications = allianceDataSource.GetApplications();
            GUI.enabled = panelEnabled;
            GUI.Label(AlliancePanelContentRect(new Rect(940f, 282f, 220f, 20f)), Localization.T("OFFENE BEWERBUNGEN", "OPEN APPLICATIONS"), rankingHeaderStyle);
            if (applications.Count == 0)
            {
                GUI.Label(AlliancePanelContentRect(new Rect(940f, 310f, 220f, 40f)), Localization.T("Keine offenen Bewerbungen.", "No open applications."), rankingMutedStyle);
                if (!string.IsNullOrEmpty(allianceError))
                {
                    GUI.Label(AlliancePanelContentRect(new Rect(940f, 560f, 230f, 26f)), allianceError, rankingMutedStyle);
                }
                return;
            }
            Rect listRect = AlliancePanelContentRect(AllianceApplicationListRect);
            float contentHeight = Mathf.Max(listRect.height - 2f, applications.Count * 42f);
            allianceApplicationScroll = GUI.BeginScrollView(listRect, allianceApplicationScroll, new Rect(0f, 0f, listRect.width - 18f, contentHeight), false, true);
            GUIStyle applicantStyle = new GUIStyle(rankingRowStyle) { fontSize = 11 };
            GUIStyle applicantPowerStyle = new GUIStyle(rankingMutedStyle) { fontSize = 10 };
            for (int i = 0; i < applications.Count; i++)
            {
                AllianceApplicationData app = applications[i];
                float y = i * 42f;
                GUI.Label(new Rect(4f, y + 2f, 138f, 20f), app.PlayerName + (app.IsBot ? "  [BOT]" : ""), applicantStyle);
                GUI.Label(new Rect(4f, y + 20f, 138f, 18f), FormatAlliancePower(app.Power), applicantPowerStyle);
                bool wasEnabled = GUI.enabled;
                GUI.enabled = panelEnabled && !allianceOperationBusy;
                GUI.Button(new Rect(144f, y + 5f, 31f, 30f), "✓", difficultySelectedStyle);
                GUI.Button(new Rect(179f, y + 5f, 31f, 30f), "×", difficultyButtonStyle);
                GUI.enabled = wasEnabled;
                DrawSolidRect(new Rect(2f, y + 40f, 208f, 1f), new Color(0.2f, 0.55f, 0.7f, 0.18f));
            }
            GUI.EndScrollView();
            if (!string.IsNullOrEmpty(allianceError))
            {
                GUI.Label(AlliancePanelContentRect(new Rect(940f, 560f, 230f, 26f)), allianceError, rankingMutedStyle);
            }
        }

        /// <summary>
        /// Lists the alliance roster in 46-unit rows with role-based actions. A leader gets the
        /// arrow and L buttons on every non-leader row. A leader or officer gets the remove button
        /// on plain members. Every row action is disabled on the player's own row. A leave or
        /// disband button follows the list.
        /// </summary>
        private void DrawAllianceMembers(bool panelEnabled)
        {
            IReadOnlyList<AllianceMemberData> members = allianceDataSource.GetMembers();
            GUI.enabled = panelEnabled;
            GUI.Label(AlliancePanelContentRect(new Rect(940f, 282f, 220f, 20f)), Localization.T("ALLIANZMITGLIEDER", "ALLIANCE MEMBERS"), rankingHeaderStyle);
            Rect listRect = AlliancePanelContentRect(AllianceApplicationListRect);
            float contentHeight = Mathf.Max(listRect.height - 2f, members.Count * 46f);
            allianceApplicationScroll = GUI.BeginScrollView(listRect, allianceApplicationScroll, new Rect(0f, 0f, listRect.width - 18f, contentHeight), false, true);
            GUIStyle memberStyle = new GUIStyle(rankingRowStyle) { fontSize = 11 };
            GUIStyle infoStyle = new GUIStyle(rankingMutedStyle) { fontSize = 9 };
            // Falls back to an empty id when there is no profile service or no id.
            string localPlayerId = playerProfileService?.PlayerId ?? string.Empty;
            AllianceMemberRole localRole = CurrentPlayerAllianceRole;
            for (int i = 0; i < members.Count; i++)
            {
                AllianceMemberData member = members[i];
                float y = i * 46f;
                GUI.Label(new Rect(4f, y + 2f, 133f, 20f), member.PlayerName + (member.IsBot ? "  [BOT]" : "") + "  ›", memberStyle);
                GUI.Label(new Rect(4f, y + 21f, 136f, 18f), AllianceMemberRoleName(member.Role) + " · " + FormatAlliancePower(member.Power), infoStyle);
                bool wasEnabled = GUI.enabled;
                GUI.enabled = panelEnabled && !allianceOperationBusy && member.PlayerId != localPlayerId;
                if (localRole == AllianceMemberRole.Leader && member.Role != AllianceMemberRole.Leader)
                {
                    // The arrow is ↓ for an officer and ↑ for a plain member. Leaders never get
                    // these buttons.
                    GUI.Button(new Rect(140f, y + 7f, 21f, 28f), member.Role == AllianceMemberRole.Officer ? "↓" : "↑", difficultyButtonStyle);
                    GUI.Button(new Rect(164f, y + 7f, 21f, 28f), "L", difficultySelectedStyle);
                }
                // Officers see the remove button too, but only on plain members, so an officer
                // gets no action on another officer or on the leader.
                if ((localRole == AllianceMemberRole.Leader || localRole == AllianceMemberRole.Officer) && member.Role == AllianceMemberRole.Member)
                {
                    GUI.Button(new Rect(188f, y + 7f, 21f, 28f), "×", difficultyButtonStyle);
                }
                GUI.enabled = wasEnabled;
                DrawSolidRect(new Rect(2f, y + 44f, 208f, 1f), new Color(0.2f, 0.55f, 0.7f, 0.18f));
            }
            GUI.EndScrollView();
            bool resignWasEnabled = GUI.enabled;
            GUI.enabled = panelEnabled && !allianceOperationBusy;
            // The label follows leadership: a leader is offered disbanding, and everyone else is
            // offered leaving.
            GUI.Button(AlliancePanelContentRect(AllianceMemberExitRect), IsPlayerAllianceLeader ? Localization.T("ALLIANZ AUFLÖSEN", "DISBAND ALLIANCE") : Localization.T("ALLIANZ VERLASSEN", "LEAVE ALLIANCE"), difficultyButtonStyle);
            GUI.enabled = resignWasEnabled;
            if (!string.IsNullOrEmpty(allianceError))
            {
                GUI.Label(AlliancePanelContentRect(new Rect(940f, 560f, 230f, 26f)), allianceError, rankingMutedStyle);
            }
        }

        /// <summary>
        /// Opens the details popup at once with the list entry, then replaces it with the loaded
        /// alliance and members. Each call increments allianceDetailsRequestGeneration. After the
        /// await, a response is applied only if the popup is still open and no newer request began,
        /// so closing the popup or opening another alliance discards it. As an async void method,
        /// it catches its own exceptions.
        /// </summary>
        private async void OpenAllianceDetails(AllianceData alliance)
        {
            if (alliance == null)
            {
                return;
            }
            // Zeroes the drag pointers of all four lists, which ends any drag that was in progress
            // when the popup opened.
            ResetListScrollDragState();
            allianceDetails = alliance;
            allianceDetailMembers = Array.Empty<AllianceMemberData>();
            allianceDetailMemberScroll = Vector2.zero;
            allianceDetailsError = string.Empty;
            allianceDetailsLoading = true;
            allianceDetailsPopupOpen = true;
            // The generation is captured before the await. A later call raises the counter, so
            // this request's comparisons then fail.
            int generation = ++allianceDetailsRequestGeneration;
            string requestedAllianceId = alliance.AllianceId;
            try
            {
                AllianceDetailsResponse response = await allianceDataSource.LoadDetailsAsync(requestedAllianceId);
                if (!allianceDetailsPopupOpen || generation != allianceDetailsRequestGeneration)
                {
                    return;
                }
                // A missing alliance in the response nulls allianceDetails, which switches the
                // popup to the no-longer-exists message.
                if (response?.Alliance == null)
                {
                    allianceDetails = null;
                    allianceDetailsError = Localization.T("Diese Allianz existiert nicht mehr.", "This alliance no longer exists.");
                    return;
                }
                allianceDetails = response.Alliance;
                // A null member list becomes an empty one, so the draw code can read Count.
                allianceDetailMembers = response.Members ?? new List<AllianceMemberData>();
            }
            catch (Exception exception)
            {
                if (!allianceDetailsPopupOpen || generation != allianceDetailsRequestGeneration)
                {
                    return;
                }
                allianceDetailsError = Localization.T("Allianzdetails konnten nicht geladen werden.", "Could not load alliance details.");
                Debug.LogWarning("[ALLIANCE] Detail load failed: " + exception.Message);
            }
            finally
            {
                // Only the current request clears the loading flag, so a stale response cannot end
                // a newer request's loading state.
                if (allianceDetailsPopupOpen && generation == allianceDetailsRequestGeneration)
                {
                    allianceDetailsLoading = false;
                }
            }
        }

        private void ResetListScrollDragState()
        {
            rankingScrollDragPointer = 0;
            allianceScrollDragPointer = 0;
            allianceMemberScrollDragPointer = 0;
            allianceDetailScrollDragPointer = 0;
        }

        /// <summary>
        /// Counts the alliances that pass AllianceMatches. For example, it returns 2 of 5 loaded
        /// alliances when only two belong to the filtered faction and match the search.
        /// </summary>
        private int AllianceMatchCount()
        {
            int count = 0;
            IReadOnlyList<AllianceData> alliances = allianceDataSource.GetAvailableAlliances();
            for (int i = 0; i < alliances.Count; i++)
            {
                if (AllianceMatches(alliances[i]))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the 1-based position of the player's alliance in the order GetAvailableAlliances
        /// returns, so the third entry gives 3. A result of 0 means the player has no alliance or
        /// it is not in the list.
        /// </summary>
        private int PlayerAllianceRank()
        {
            if (playerAlliance == null)
            {
                return 0;
            }
            IReadOnlyList<AllianceData> alliances = allianceDataSource.GetAvailableAlliances();
            for (int i = 0; i < alliances.Count; i++)
            {
                if (alliances[i].AllianceId == playerAlliance.AllianceId)
                {
                    return i + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Applies the faction filter first, then a case-insensitive substring search on name or
        /// tag. Any filter other than Helion or Dominion lets every faction through. A blank or
        /// whitespace-only search matches every alliance, and "ab" matches the tag "XAB".
        /// </summary>
        private bool AllianceMatches(AllianceData alliance)
        {
            if (allianceFilter == AllianceFilter.Helion && alliance.Faction != AllianceFaction.HelionConfederation)
            {
                return false;
            }
            if (allianceFilter == AllianceFilter.Dominion && alliance.Faction != AllianceFaction.DominionVeyra)
            {
                return false;
            }
            string search = (allianceSearch ?? string.Empty).Trim();
            return search.Length == 0 ||
                   alliance.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   alliance.Tag.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Validates the founding form. The first failing rule wins, and an empty string means the
        /// form is valid. Duplicates are checked against every loaded alliance. The name is trimmed
        /// before its case-insensitive compare, so "Wolves " collides with an existing "wolves".
        /// The tag is compared as sanitized.
        /// </summary>
        private string AllianceCreationError()
        {
            if (playerAlliance != null)
            {
                return Localization.T("Du bist bereits in einer Allianz.", "You already belong to an alliance.");
            }
            if (string.IsNullOrWhiteSpace(allianceCreateName))
            {
                return Localization.T("Allianzname fehlt.", "Alliance name is required.");
            }
            if ((allianceCreateTag ?? string.Empty).Length < 2)
            {
                return Localization.T("Tag benötigt 2–5 Buchstaben.", "Tag requires 2–5 letters.");
            }
            if (allianceCreateFaction < 0)
            {
                return Localization.T("Bitte Fraktion wählen.", "Choose a faction.");
            }
            IReadOnlyList<AllianceData> alliances = allianceDataSource.GetAvailableAlliances();
            for (int i = 0; i < alliances.Count; i++)
            {
                if (string.Equals(alliances[i].Name, allianceCreateName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(alliances[i].Tag, allianceCreateTag, StringComparison.OrdinalIgnoreCase))
                {
                    return Localization.T("Name oder Tag bereits vergeben.", "Name or tag is already used.");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Validates the form for the current role. Non-leaders get the founding rules. A leader
        /// must keep a name and a tag of 2 or more characters that no other alliance uses. The
        /// leader must also have changed something, and may change the name or tag only 30 days
        /// after the last such change.
        /// </summary>
        private string AlliancePanelError()
        {
            if (!IsPlayerAllianceLeader)
            {
                return AllianceCreationError();
            }
            if (string.IsNullOrWhiteSpace(allianceCreateName))
            {
                return Localization.T("Allianzname fehlt.", "Alliance name is required.");
            }
            if ((allianceCreateTag ?? string.Empty).Length < 2)
            {
                return Localization.T("Tag benötigt 2–5 Buchstaben.", "Tag requires 2–5 letters.");
            }
            IReadOnlyList<AllianceData> alliances = allianceDataSource.GetAvailableAlliances();
            for (int i = 0; i < alliances.Count; i++)
            {
                // The leader's own alliance is skipped here, so keeping the current name or tag is
                // not a clash.
                if (alliances[i].AllianceId != playerAlliance.AllianceId &&
                    (string.Equals(alliances[i].Name, allianceCreateName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(alliances[i].Tag, allianceCreateTag, StringComparison.OrdinalIgnoreCase)))
                {
                    return Localization.T("Name oder Tag bereits vergeben.", "Name or tag is already used.");
                }
            }
            // Only the name and tag count as identity, and the cooldown applies only to them. All
            // other fields can be saved at any time.
            bool identityChanged = allianceCreateName.Trim() != playerAlliance.Name || allianceCreateTag != playerAlliance.Tag;
            // The faction is compared through its int value, and the emblem by rebuilding its id
            // from faction and index. The bot limit is compared only while bots stay allowed, so
            // changing the limit while bots are off counts as no change.
            bool changed = allianceCreateFaction != (int)playerAlliance.Faction ||
                allianceCreateDescription.Trim() != playerAlliance.Description ||
                allianceCreateMessageToAll.Trim() != playerAlliance.MessageToAll ||
                AllianceEmblemId(allianceCreateFaction, allianceCreateEmblem) != playerAlliance.EmblemId ||
                allianceCreateRecruitment != playerAlliance.RecruitmentStatus ||
                allianceAllowBots != playerAlliance.AllowBots ||
                (allianceAllowBots && allianceMaxBots != playerAlliance.MaxBots);
            if (!identityChanged && !changed)
            {
                return Localization.T("Keine Änderungen vorhanden.", "No changes to save.");
            }
            // Alliances whose identity never changed use their founding time. If both times are
            // unset, no cooldown applies.
            DateTime lastIdentityChange = playerAlliance.IdentityChangedAt == default(DateTime) ? playerAlliance.CreatedAt : playerAlliance.IdentityChangedAt;
            if (identityChanged)
            {
                // For example, a last change 10 days ago gives a cutoff 20 days ahead, so the save
                // is refused. At 31 days the cutoff has passed and the save goes through.
                if (lastIdentityChange != default(DateTime) && lastIdentityChange.AddDays(30d) > DateTime.UtcNow)
                {
                    return Localization.T("Name/Tag können erst nach 30 Tagen geändert werden.", "Name/tag can only be changed after 30 days.");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reloads the player's alliance and the list data. The allianceLoading flag both blocks
        /// overlapping calls and drives the loading status. Services and the profile are set up
        /// before the load, and the management fields are refilled afterwards from the new state.
        /// Any failure leaves one generic error message.
        /// </summary>
        private async void RefreshAllianceView()
        {
            if (allianceLoading)
            {
                return;
            }
            allianceLoading = true;
            allianceError = string.Empty;
            try
            {
                EnsureRankingServices();
                await playerProfileService.InitializeAsync();
                SetPlayerAlliance(await allianceDataSource.LoadAsync());
                // The invitations view opens by itself only for a player without an alliance who
                // has invitations, and it closes otherwise.
                allianceInvitationsView = playerAlliance == null && allianceDataSource.GetInvitations().Count > 0;
                // The selection is re-resolved by id against the fresh list, so it becomes null if
                // that alliance no longer appears.
                if (selectedAlliance != null)
                {
                    selectedAlliance = allianceDataSource.GetAvailableAlliances()
                        .FirstOrDefault(entry => entry.AllianceId == selectedAlliance.AllianceId);
                }
                PrepareAllianceManagementFields();
            }
            catch (Exception)
            {
                allianceError = Localization.T("Allianzen derzeit nicht verfügbar.", "Alliances are currently unavailable.");
            }
            finally
            {
                allianceLoading = false;
            }
        }

        /// <summary>
        /// Loads the monthly or yearly alliance ranking for the selected period. Period, year and
        /// month are copied before the await, so the request keeps the values it started with. The
        /// generation number lets only the newest request write results, errors or the loading
        /// flag. Every period other than Month loads the yearly ranking.
        /// </summary>
        private async void RefreshAllianceHistory()
        {
            int generation = ++allianceHistoryRequestGeneration;
            RankingPeriod requestedPeriod = rankingPeriod;
            int requestedYear = rankingHistoryYear;
            int requestedMonth = rankingHistoryMonth;
            allianceHistoryLoading = true;
            allianceHistoryError = string.Empty;
            try
            {
                IReadOnlyList<AllianceRankingEntryData> entries;
                if (requestedPeriod == RankingPeriod.Month)
                {
                    MonthlyRankingSnapshotData response = await allianceDataSource.LoadMonthlyRankingAsync(requestedYear, requestedMonth);
                    entries = response?.Alliances;
                }
                else
                {
                    YearlyRankingSnapshotData response = await allianceDataSource.LoadYearlyRankingAsync(requestedYear);
                    entries = response?.Alliances;
                }
                if (generation == allianceHistoryRequestGeneration)
                {
                    // A null response or a null list becomes an empty array.
                    allianceHistory = entries ?? Array.Empty<AllianceRankingEntryData>();
                }
            }
            catch (Exception exception)
            {
                if (generation == allianceHistoryRequestGeneration)
                {
                    Debug.LogWarning("[ALLIANCES] Historical ranking request failed: " + exception);
                    allianceHistory = Array.Empty<AllianceRankingEntryData>();
                    allianceHistoryError = Localization.T("Allianz-Wertung nicht verfügbar.", "Alliance ranking unavailable.");
                }
            }
            finally
            {
                if (generation == allianceHistoryRequestGeneration)
                {
                    allianceHistoryLoading = false;
                }
            }
        }

        /// <summary>
        /// Founds an alliance through the data source, while allianceCreating disables the save
        /// button. On success the new alliance is selected and the filter and search are cleared.
        /// The list scroll is also set to its largest value, which shows the end of the list.
        /// Service errors are mapped to a message.
        /// </summary>
        private async void CreateAlliance(string name, string tag, AllianceFaction faction, string description, string messageToAll, string emblemId, AllianceRecruitmentStatus recruitmentStatus, bool allowBots, int maxBots)
        {
            allianceCreating = true;
            allianceError = string.Empty;
            try
            {
                EnsureRankingServices();
                await playerProfileService.InitializeAsync();
                SetPlayerAlliance(await allianceDataSource.CreateAllianceAsync(name, tag, faction, description, messageToAll, emblemId, recruitmentStatus, allowBots, maxBots));
                selectedAlliance = playerAlliance;
                allianceFilter = AllianceFilter.All;
                allianceSearch = string.Empty;
                allianceScroll = new Vector2(0f, float.MaxValue);
                PrepareAllianceManagementFields();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
                // For the AlreadyMember code, the refresh reloads the alliance state so the view
                // picks up the existing membership. The refresh returns at once if a load is
                // already running.
                if (exception.ErrorCode == "AlreadyMember")
                {
                    RefreshAllianceView();
                }
            }
            catch (Exception)
            {
                allianceError = Localization.T("Gründung fehlgeschlagen. Bitte erneut versuchen.", "Alliance creation failed. Please try again.");
            }
            finally
            {
                allianceCreating = false;
            }
        }

        /// <summary>
        /// Joins the given alliance, while allianceOperationBusy disables the panel's row and
        /// action buttons until the join finishes. On success the player's alliance becomes the
        /// selection and the management fields are refilled. Failures set allianceError, with
        /// service errors mapped through AllianceServiceError.
        /// </summary>
        private async void JoinAlliance(string allianceId)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                SetPlayerAlliance(await allianceDataSource.JoinAllianceAsync(allianceId));
                selectedAlliance = playerAlliance;
                PrepareAllianceManagementFields();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T("Beitritt fehlgeschlagen. Bitte erneut versuchen.", "Could not join. Please try again.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }
    }
}
